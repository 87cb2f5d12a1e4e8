/*
 * Stores uploaded content as blobs in the quasaroupload container, each named by its
 * UploadContentId's string form, and mirrors appends into a local cache through
 * LocalCacheBlobHelper. Create registers a new id with the cache and appends the first content.
 * Later Append calls write to both the blob and the cache, and UploadRegisteredAsMediaContent
 * moves the cached copy under a media content reference id. Byte reads prefer the cached or
 * downloaded copy, while read-once requests stream the blob directly. A metadata key records how
 * storage handles each upload, and RemoveOrphanedUploadsAsync deletes blobs older than a deadline
 * unless they are still pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuasaRo.Abstractions;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.DbEntities;
using StructureMap;

namespace QuasaRo.Core.Azure;

public class UploadAzure : IUpload
{
    /// <summary>
    /// Used only by the parameterless constructor. An injected storage instance keeps its own
    /// container.
    /// </summary>
    public const string ContainerName = "quasaroupload";

    /// <summary>
    /// Lazy, so the parameterless constructor builds no storage client until the first call that
    /// needs one.
    /// </summary>
    private readonly Lazy<IAzureStorageBlob> _storageLazy;

    private IAzureStorageBlob AzureStorageBlob { get { return _storageLazy.Value; } }

    public UploadAzure()
    {
        _storageLazy = new Lazy<IAzureStorageBlob>(() => new AzureStorageBlob(ContainerName));
    }

    public UploadAzure(IAzureStorageBlob azureStorageBlob)
    {
        _storageLazy = new Lazy<IAzureStorageBlob>(() => azureStorageBlob);
    }

    public UploadContentId Create(Stream content)
    {
        var uploadFileId = new UploadContentId();

        // The id is registered with the local cache before Append, which writes to that cache as
        // well.
        LocalCacheBlobHelper.RegisterUploadContent(uploadFileId);

        Append(content, uploadFileId);

        return uploadFileId;
    }
    
    public UploadContentId CreateFromBlobStorage(Uri uri)
    {
        // This method takes a blob uri (external uri with SAS token). It copies the blob to our own blob storage and returns it as an UploadContentId

        var ourUploadContentId = new UploadContentId();
        // The copied blob takes the id's string form as its name, which matches GetBlobName, so
        // Exists, Read and Delete find it later. Unlike Create, nothing is written to the local
        // cache.
        var ourBlobName = ourUploadContentId.ToString();

        AzureStorageBlob.CopyFrom(ourBlobName, uri);

        return ourUploadContentId;
    }

    public void Append(Stream content, UploadContentId uploadFileId)
    {
        AzureStorageBlob.AppendBlob(uploadFileId, content);
        LocalCacheBlobHelper.AppendUploadContent(uploadFileId, content);
    }

    public void UploadRegisteredAsMediaContent(UploadContentId uploadContentId, string mediaContentReferenceId)
    {
        // Only the local cache is touched. The blob keeps its upload name.
        LocalCacheBlobHelper.MoveUploadContentToLocalCache(uploadContentId, mediaContentReferenceId);
    }

    public bool Exists(UploadContentId uploadContentId)
    {
        var blobName = GetBlobName(uploadContentId);
        return AzureStorageBlob.BlobExists(blobName);
    }

    public IMediaContentSource Read(UploadContentId uploadContentId, string mediaContentReferenceId, string distinguisher, MediaContentRequestFormat requestFormat)
    {
        var blobName = GetBlobName(uploadContentId);

        // AsBytes tries the cached or downloaded copy for the reference id and falls back to a
        // direct blob read on null. ReadOnlyOnce always reads the blob directly. Any other format
        // throws NotSupportedException.
        switch (requestFormat)
        {
            case MediaContentRequestFormat.AsBytes:
                var mediaContentReference = new DbMediaContentReference { MediaContentReferenceId = mediaContentReferenceId };
                return AzureStorageBlob.ReadOrDownloadCachedBlob(blobName, mediaContentReference)
                       ?? AzureStorageBlob.ReadBlob(blobName);
            case MediaContentRequestFormat.ReadOnlyOnce:
                return AzureStorageBlob.ReadBlob(blobName);
            default:
                throw new NotSupportedException($"Request format {requestFormat} is not supported");
        }
    }

    internal static class MetaDataKeys
    {
        /// <summary>
        /// Despite the name, this key stores a StorageUploadHandleTypes name. Older blobs may still
        /// hold "True" or "False".
        /// </summary>
        public const string IsHandledByStorage = "ishandledbystorage";
    }

    [Obsolete("Use GetStorageUploadHandleType instead")]
    public bool IsHandledByStorage(UploadContentId uploadContentId) => GetStorageUploadHandleType(uploadContentId) != StorageUploadHandleTypes.NotHandled;

    public void Delete(UploadContentId uploadContentId)
    {
        var blobName = GetBlobName(uploadContentId);
        AzureStorageBlob.DeleteBlob(blobName);
    }

    [Obsolete("Use SetStorageUploadHandleType instead")]
    public void SetIsHandledByStorage(UploadContentId uploadContentId, bool isHandledByStorage = true)
    {
        // True maps to HandledByStorageOutputOnly and false to NotHandled, matching how
        // ParseStorageUploadHandleTypes reads old bool values.
        SetStorageUploadHandleType(uploadContentId, isHandledByStorage
                                                        ? StorageUploadHandleTypes.HandledByStorageOutputOnly
                                                        : StorageUploadHandleTypes.NotHandled);
    }

    public StorageUploadHandleTypes GetStorageUploadHandleType(UploadContentId uploadContentId)
    {
        var blobName = GetBlobName(uploadContentId);
        // A missing blob returns DoesNotExist before any metadata is read.
        if (!AzureStorageBlob.BlobExists(blobName))
            return StorageUploadHandleTypes.DoesNotExist;

        // The default is "False", which the parser lowercases and maps to NotHandled when the key
        // is absent.
        return ParseStorageUploadHandleTypes(AzureStorageBlob.GetMetadataValue(blobName, MetaDataKeys.IsHandledByStorage, false.ToString()));
    }

    /// <summary>
    /// The bool words are matched case-insensitively, so "True" becomes HandledByStorageOutputOnly,
    /// while "False", null or whitespace become NotHandled. Any other value goes to EnumUtil.Parse
    /// as an enum name.
    /// </summary>
    internal static StorageUploadHandleTypes ParseStorageUploadHandleTypes(string mdValue) => mdValue?.ToLowerInvariant() switch
                                                                                              {
                                                                                                  "true"  => StorageUploadHandleTypes.HandledByStorageOutputOnly,   // Upgrade to latest version of the bool.ToString().
                                                                                                  "false" => StorageUploadHandleTypes.NotHandled,
                                                                                                  _       when string.IsNullOrWhiteSpace(mdValue) => StorageUploadHandleTypes.NotHandled,
                                                                                                  _       => (StorageUploadHandleTypes)QuasaRo.Common.Lib.EnumUtil.Parse(typeof(StorageUploadHandleTypes), mdValue),
                                                                                              };

    public void SetStorageUploadHandleType(UploadContentId uploadContentId, StorageUploadHandleTypes storageUploadHandleType)
    {
        var blobName = GetBlobName(uploadContentId);
        // Writes the enum's name, which ParseStorageUploadHandleTypes reads back through its
        // enum-parse branch.
        AzureStorageBlob.SetMetadataValue(blobName, MetaDataKeys.IsHandledByStorage, storageUploadHandleType.ToString());
    }

    public async Task RemoveOrphanedUploadsAsync(DateTime deadline, List<UploadContentId> pendingUploads, ICancellationToken cancellationToken)
    {
        var uris = await AzureStorageBlob.GetAllFilesAsync(cancellationToken.ShutdownToken, SasBlobPermissions.Read | SasBlobPermissions.Delete);

        // Infos are fetched concurrently, one task per URI. All of them are awaited before
        // t.Result is read below, so reading the results does not block.
        var tasks = uris.Select(uri => AzureStorageBlob.GetInfoIfBlobExistsAsync(uri, cancellationToken.ShutdownToken)).ToArray();
        await Task.WhenAll(tasks);

        // Null infos are dropped. A blob qualifies only when LastModified is set and earlier than
        // the deadline, because a null LastModified makes the comparison false.
        var filesWithinExpirationDate = tasks.Select(t => t.Result).ToList()
                                             .Where(blobInfo => blobInfo != null && blobInfo.LastModified < deadline)
                                             .ToList();

        var deleteTasks = new List<Task>();

        foreach (IBlobInfo blob in filesWithinExpirationDate)
        {
            // Compares the blob name exactly and case-sensitively with each pending id's string
            // form. For n old blobs and m pending ids that is up to n×m comparisons.
            if (pendingUploads.Any(u => string.Equals(blob.Name, u.ToString())))
            {
                // Do not remove this file as it is part of media content
                continue;
            }

            // Deletes are started here without being awaited and are all awaited together at the
            // end.
            var task = AzureStorageBlob.DeleteBlobAsync(blob.Name, cancellationToken.ShutdownToken);
            deleteTasks.Add(task);
        }

        await Task.WhenAll(deleteTasks);
    }

    private string GetBlobName(UploadContentId uploadContentId)
    {
        return uploadContentId.ToString();
    }
}
