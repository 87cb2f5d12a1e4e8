/*
 * Contract for working with one Azure blob container: existence checks, uploads, appends, reads,
 * copies, metadata, listing through SAS URIs, and deletion, mostly as paired synchronous and
 * asynchronous forms. Blobs are addressed by name within the container, except appends, which are
 * keyed by an upload content id. UploadAzure drives it as follows. It appends chunks and copies
 * external blobs in. It reads through a cached path and falls back to a direct read. It tags blobs
 * with metadata, and it lists, inspects and deletes old blobs.
 */
using QuasaRo.Core.Common.DbEntities;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuasaRo.Abstractions;
using QuasaRo.Common;

namespace QuasaRo.Core.Azure;

public interface IAzureStorageBlob
{
    CancellationToken DefaultCancellationToken { get; }

    StorageParameters StorageParameters { get; }

    Task DeleteBlobAsync(string blobName, CancellationToken cancellationToken);
    void DeleteBlob(string blobName);

    Task<bool> BlobExistsAsync(string blobName, CancellationToken cancellationToken);
    bool BlobExists(string blobName);

    /// <summary>
    /// Accepts the stream as a task that is still to be awaited, and unlike the next overload it
    /// yields no string result.
    /// </summary>
    Task UploadFromStreamAsync(string blobName, Task<Stream> streamTask, CancellationToken cancellationToken, string contentType);
    Task<string> UploadFromStreamAsync(string blobName, Stream stream, CancellationToken cancellationToken, string contentType);
    string UploadFromStream(string blobName, Stream stream, string contentType);

    /// <summary>
    /// Returns the concrete blob-backed source. UploadAzure uses it for read-once requests and as
    /// the fallback when the cached read yields null.
    /// </summary>
    AzureMediaBlobContentSource ReadBlob(string blobName, bool optimizeForwardReadOnly = false);

    /// <summary>
    /// Offset and length are nullable and default to 0. With allowExternalUriRanges the source
    /// also carries a read-only URI of the blob that callers may hand out instead of the stream.
    /// </summary>
    AzureMediaContentSource GetBlobRange(string blobName, long? offset = 0, long? length = 0, SasBlobHeaders sasBlobHeaders = null, bool optimizeForwardReadOnly = false, bool allowExternalUriRanges = false);

    /// <summary>
    /// Keyed by upload content id rather than blob name. UploadAzure calls it for the first content
    /// in Create and again for each later Append, so repeated calls grow the same upload.
    /// </summary>
    Task AppendBlobAsync(UploadContentId uploadFileId, Stream content, CancellationToken cancellationToken);
    void AppendBlob(UploadContentId uploadFileId, Stream content);

    /// <summary>
    /// UploadAzure passes an external blob URI carrying a SAS token as the source, and its own new
    /// id string as the target name.
    /// </summary>
    Task CopyFromAsync(string blobName, Uri sourceUri, CancellationToken cancellationToken);
    void CopyFrom(string blobName, Uri sourceUri);

    [Obsolete("Use SetMetadataValueAsync instead")]
    Task AddMetadataAsync(string blobName, string key, string value, CancellationToken cancellationToken);

    [Obsolete("Use SetMetadataValue instead")]
    void AddMetadata(string blobName, string key, string value);

    Task SetMetadataValueAsync(string blobName, string key, string value, CancellationToken cancellationToken);

    /// <summary>
    /// Lists the container's blobs as URIs that carry a SAS with the given permissions. UploadAzure
    /// asks for Read | Delete before inspecting and removing old uploads.
    /// </summary>
    Task<IList<Uri>> GetAllFilesAsync(CancellationToken cancellationToken, SasBlobPermissions sasBlobPermissions = SasBlobPermissions.Read, TimeSpan? timeUntilExpiry = null);
    IList<Uri> GetAllFiles(SasBlobPermissions sasBlobPermissions = SasBlobPermissions.Read, TimeSpan? timeUntilExpiry = null);

    /// <summary>
    /// UploadAzure drops null results before it looks at LastModified.
    /// </summary>
    Task<IBlobInfo> GetInfoIfBlobExistsAsync(Uri sasUri, CancellationToken cancellationToken);
    IBlobInfo GetInfoIfBlobExists(Uri sasUri);

    Task<bool> ContainerExistsAsync(CancellationToken cancellationToken);
    Task<CloudBlobContainer> CreateContainerIfMissingAsync(CancellationToken cancellationToken);
    CloudBlobContainer CreateContainerIfMissing();
    Task EnsureContainerExistsAsync(CancellationToken cancellationToken);
    void EnsureContainerExists();
    bool ContainerExists();
    long GetBlobSize(string blobName);

    /// <summary>
    /// UploadAzure falls back to ReadBlob when this returns null.
    /// </summary>
    IMediaContentSource ReadOrDownloadCachedBlob(string blobName, DbMediaContentReference reference);

    /// <summary>
    /// UploadAzure passes false.ToString() as the string default, so a blob without the key parses
    /// as NotHandled.
    /// </summary>
    string GetMetadataValue(string blobName, string key, string defaultValue);
    bool GetMetadataValue(string blobName, string key, bool defaultValue);
    void SetMetadataValue(string blobName, string key, bool value);
    void SetMetadataValue(string blobName, string key, string value);

    Uri GetBlobWithSasUri(string blobName, int tokenDuration);
}
