using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using QuasaRo.Common.Data;

namespace QuasaRo.Abstractions
{
    /// <summary>
    /// Stores upload content before it becomes media content.
    /// </summary>
    public interface IUpload
    {
        UploadContentId Create(Stream content);
        UploadContentId CreateFromBlobStorage(Uri uri);

        void Append(Stream content, UploadContentId uploadFileId);


        bool Exists(UploadContentId uploadContentId);
        /// <summary>
        /// The returned source is IDisposable. Callers must dispose it to release the underlying
        /// stream.
        /// </summary>
        IMediaContentSource Read(UploadContentId uploadContentId, string mediaContentReferenceId, string distinguisher, MediaContentRequestFormat requestFormat);

        /// <summary>
        /// Use GetStorageUploadHandleType instead
        /// </summary>
        [Obsolete("Use GetStorageUploadHandleType instead")]
        bool IsHandledByStorage(UploadContentId uploadContentId);


        void Delete(UploadContentId uploadContentId);

        /// <summary>
        /// Use SetStorageUploadHandleType instead
        /// </summary>
        [Obsolete("Use SetStorageUploadHandleType instead")]
        void SetIsHandledByStorage(UploadContentId uploadContentId, bool isHandledByStorage = true);
        /// <summary>
        /// The replacement for IsHandledByStorage. The value is a flags combination of
        /// StorageUploadHandleTypes.
        /// </summary>
        StorageUploadHandleTypes GetStorageUploadHandleType(UploadContentId uploadContentId);
        void SetStorageUploadHandleType(UploadContentId uploadContentId, StorageUploadHandleTypes storageUploadHandleType);
        /// <summary>
        /// pendingUploads lists uploads that the removal must leave in place. The deadline and
        /// token bound the run.
        /// </summary>
        Task RemoveOrphanedUploadsAsync(DateTime deadline, List<UploadContentId> pendingUploads, ICancellationToken cancellationToken);
        void UploadRegisteredAsMediaContent(UploadContentId uploadContentId, string mediaContentReferenceId);
    }

    /// <summary>
    /// Chooses the form in which Read returns content: stream, URI, or either.
    /// </summary>
    public enum MediaContentRequestFormat
    {
        Stream,
        UriOrStream,
        LocalStream,
        UriWithSasToken,
        AzureBlobOrLocalStream,
        // Members the storages, uploads and jobs of later versions ask for.
        BinaryOrFile,
        CachedStream,
        Download,
        ExternalStorage,
        Format,
        Legacy,
        Memory,
        Meta,
        NetworkPath,
        RedirectUrl,
        // Later names of the members above: what StoreMediaJob and the analysis ask an upload for (the Azure
        // upload's blob, which the Play and media-services storages copy, or the local file), and a local copy.
        All = AzureBlobOrLocalStream,
        ReadOnlyOnce = AzureBlobOrLocalStream,
        AsBytes = LocalStream
    }
}
