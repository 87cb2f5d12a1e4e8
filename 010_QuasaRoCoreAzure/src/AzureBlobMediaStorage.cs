/*
 * Stores and serves media content as blobs in one Azure container through an IAzureStorageBlob,
 * using each reference's blob name as the key. A read returns a time-limited SAS redirect URI, or
 * else a content source from the shared local content cache, then the locally cached blob
 * download, then a ranged blob read, in that order. A write replaces an existing blob, except
 * under the StoreMediaJob scheduled job. There an equal-size blob is kept and a differing one is
 * an error. Content whose source already sits in Azure with a readable URI is copied from that URI
 * instead of streamed.
 */
using System;
using QuasaRo.Abstractions;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.Jobs;
using QuasaRo.Core.Lib;

namespace QuasaRo.Core.Azure
{
    public class AzureBlobMediaStorage : MediaStorageBase
    {
        public const string ContainerName = "quasaromedia";
        private static readonly ILog Log = LogManager.GetLogger(typeof(AzureBlobMediaStorage));

        private readonly IAzureStorageBlob _azureStorageBlob;

        /// <summary>
        /// Uses a storage wrapper bound to the fixed ContainerName container.
        /// </summary>
        public AzureBlobMediaStorage()
            : this(new AzureStorageBlob(ContainerName))
        {
        }

        public AzureBlobMediaStorage(IAzureStorageBlob azureStorageBlob)
        {
            _azureStorageBlob = azureStorageBlob;
        }

        public override MediaContent ReadMediaContent(DbMediaContentReference reference, MediaContentRequestParameters parameters)
        {
            if (reference == null) throw new ArgumentNullException(nameof(reference));
            // Length must fit an int, so 3,000,000,000 is rejected even though it is a valid long.
            // Zero means no range, as the LocalStream check below treats it.
            if (parameters.Offset < 0) throw new ArgumentException("Offset must positive or zero.", nameof(parameters));
            if (parameters.Length < 0 || parameters.Length > int.MaxValue) throw new ArgumentException("Length must be positive or zero, and less than Int32.MaxValue.", nameof(parameters));

            IMediaContentSource contentSource;

            // SAS requests skip the local cache entirely and hand the client a redirect URL built
            // with SasTokenDuration.
            if (parameters.RequestFormat == MediaContentRequestFormat.UriWithSasToken)
            {
                if (parameters.SasTokenDuration <= 0) throw new ArgumentException("SasTokenDuration must be greater than zero for UriWithSasToken requests.", nameof(parameters));

                var name = reference.GetBlobName();

                var sharedAccessUri = _azureStorageBlob.GetBlobWithSasUri(name, parameters.SasTokenDuration);

                return new ExternalMediaContent(reference) { RedirectUrl = sharedAccessUri.ToString() };
            }

            // The shared local cache is tried first for the requested range; blob storage is
            // touched only on a miss.
            contentSource = LocalContentCache.Instance.GetContentSource(reference, parameters.Offset, parameters.Length);
            if (contentSource == null)
            {
                var blobName = reference.GetBlobName();

                if (parameters.RequestFormat == MediaContentRequestFormat.LocalStream)
                {
                    // LocalStream only serves whole blobs: offset 0 with length 0 passes, while
                    // offset 10 or length 100 throws.
                    if (parameters.Offset > 0 || parameters.Length != 0)
                    {
                        throw new QuasaRoCoreException("Ranged requests for LocalStream requests is not supported");
                    }

                    contentSource = _azureStorageBlob.ReadOrDownloadCachedBlob(blobName, reference);
                }

                // Reached for every non-LocalStream format, and when the cached download returned
                // nothing. Only non-LocalStream requests may be answered with an external URI
                // range.
                if (contentSource == null)
                {
                    bool allowExternalUriRange = parameters.RequestFormat != MediaContentRequestFormat.LocalStream;
                    contentSource = _azureStorageBlob.GetBlobRange(blobName, parameters.Offset, parameters.Length, allowExternalUriRanges: allowExternalUriRange);
                }
            }

            return new BinaryHttpMediaContent(reference, contentSource);
        }

        public override void RemoveMediaContent(DbMediaContentReference reference)
        {
            if (reference == null) throw new ArgumentNullException(nameof(reference));

            string blobName;
            try
            {
                blobName = reference.GetBlobName();
            }
            catch (Exception ex)
            {
                // Wraps any failure to derive the blob name with the reference id, so the caller
                // can tell which record failed.
                throw new QuasaRo.Common.QuasaRoException($"Failed to get blob name for media content reference {reference.MediaContentReferenceId}", ex);
            }

            _azureStorageBlob.DeleteBlob(blobName);
        }

        /// <inheritdoc />
        public override bool CanStoreMedia(MediaContent content)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));

            // Only BinaryHttpMediaContent can be stored, which is the same check StoreMedia
            // enforces.
            return content is BinaryHttpMediaContent;
        }

        public override bool CanDeleteContent() => true;

        public override void StoreMedia(MediaContent content)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));

            var mediaContent = content as BinaryHttpMediaContent;
            if (mediaContent == null) throw new ArgumentException("Can only store BinaryMediaContentBase-based content.", nameof(content));

            string blobName = mediaContent.AssignBlobName();

            if (_azureStorageBlob.BlobExists(blobName))
            {
                // Inside the StoreMediaJob scheduled job an existing blob is not overwritten. An
                // equal length counts as already stored and returns. A different length, say 1000
                // bytes of content against an 800-byte blob, is logged and thrown.
                if (Context<ScheduledJobState>.CurrentInstanceOrDefault()?.JobId?.Equals("StoreMediaJob") == true)
                {
                    var contentLength = GetContentLength(mediaContent.ContentSource);
                    var blobLength = _azureStorageBlob.GetBlobSize(blobName);

                    if (contentLength == blobLength)
                    {
                        return;
                    }

                    var message = $"Cannot store media with name '{blobName}' because it already exists and differs in size. Expected {contentLength}, current blob length {blobLength}.";
                    Log.Warn(message);
                    throw new ApplicationException(message);
                }

                // Outside that job the existing blob is deleted first and then rewritten below.
                Log.Info($"The blob, '{blobName}', already exists but will be replaced!");

                _azureStorageBlob.DeleteBlob(blobName);
            }

            // Azure-backed sources with a readable URI are copied by CopyFrom from that URI. Those
            // without one, and all other sources, are read through their stream and uploaded with
            // the content type.
            if (mediaContent.ContentSource is IAzureMediaContentSource azureBlobMediaContentSource)
            {
                if (azureBlobMediaContentSource.ReadableSource == null)
                {
                    using (var sourceStream = azureBlobMediaContentSource.GetStream())
                    {
                        _azureStorageBlob.UploadFromStream(blobName, sourceStream, mediaContent.ContentType);
                    }
                }
                else
                {
                    // fetch the actual readable source directly from azure
                    _azureStorageBlob.CopyFrom(blobName, azureBlobMediaContentSource.ReadableSource); 
                }
            }
            else
            {
                using (var contentStream = mediaContent.ContentSource.GetStream())
                {
                    _azureStorageBlob.UploadFromStream(blobName, contentStream, mediaContent.ContentType);
                }
            }
        }

        /// <summary>
        /// Opens the source stream only to read its Length, then disposes it.
        /// </summary>
        private long GetContentLength(IMediaContentSource contentSource)
        {
            using (var contentStream = contentSource.GetStream())
            {
                return contentStream.Length;
            }
        }

        public override bool CanReadBinaryContent() => true;

        /// <summary>
        /// Needs nothing from the service factory; the storage is supplied through the constructor.
        /// </summary>
        public override void Init(IServiceFactory serviceFactory)
        {
        }

        public override string ToString() => $"";
    }
}
