/*
 * Wraps a media-service client and blob storage credentials so callers can create assets from
 * blobs, serve an asset's original or thumbnail blob, read text-track and transcription content,
 * and query usage or delete assets. CreateAsync (or Create) must run first, because it sets the
 * Client, StorageCredentials and StreamingEndpointHostname that every other method uses. Blob
 * reads first ask the service for the asset's container and blob name. They then return either a
 * SAS redirect URL or bytes taken from a local cache, a blob download cache or a ranged blob read.
 * Dispose disposes the client and clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuasaRo.Common.Data;
using QuasaRo.Core.Azure;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Conversion;
using Lantavan.Plus.Play.Client;
using Lantavan.Plus.Play.Common;
using Lantavan.Plus.Play.Common.Data;
using Asset = Lantavan.Plus.Play.Common.Data.Asset;
using Microsoft.Extensions.Options;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

namespace QuasaRo.Core.Lantavan.Play
{
    [CLSCompliant(false)]
    public sealed class LantavanPlayHelper : IDisposable
    {
        public static readonly ILog Log = LogManager.GetLogger(typeof(LantavanPlayHelper));
        /// <summary>
        /// Both text-track and speech-to-text auxiliary content are returned with this content
        /// type.
        /// </summary>
        private const string ContentTypeVtt = "text/vtt";

        public StorageCredentials StorageCredentials { get; private set; }
        public LantavanPlayClient Client { get; private set; }
        public string StreamingEndpointHostname { get; private set; }

        public static LantavanPlayHelper Create(LantavanPlayConfiguration config)
        {
            // Blocks on CreateAsync, which returns an already completed task, so Result does not
            // wait.
            return CreateAsync(config).Result;
        }

        public static Task<LantavanPlayHelper> CreateAsync(LantavanPlayConfiguration config)
        {
            // A blank or whitespace account name falls back to AzureStorageBlob's default
            // credentials; otherwise the name and key build the credentials used for every later
            // blob access.
            var result = new LantavanPlayHelper
            {
                StorageCredentials = string.IsNullOrWhiteSpace(config.StorageAccountName) ? AzureStorageBlob.DefaultStorageCredentials : new StorageCredentials(config.StorageAccountName, config.StorageKey),
                StreamingEndpointHostname = config.StreamingEndpointHostname
            };

            // IgnoreSslErrors is fixed to false here, whatever the configuration holds.
            var clientOptions = new LantavanPlayClientOptions
            {
                ClientId = config.ClientId,
                ClientSecret = config.ClientSecret,
                ServiceUrl = config.ServiceUrl,
                IgnoreSslErrors = false
            };

            // The client takes its options through an IOptions wrapper rather than the plain
            // options object.
            result.Client = new LantavanPlayClient(new OptionsWrapper<LantavanPlayClientOptions>(clientOptions));

            // Nothing here is awaited, so the result is wrapped in a completed task.
            return Task.FromResult(result);
        }

        public Asset GetAsset(string assetId)
        {
            try
            {
                return Client.GetAsset(assetId);
            }
            catch (ApiErrorException e)
            {
                this.LogApiError(e, "Failed to get asset " + assetId);
                // A bare throw rethrows the original exception with its stack trace after logging.
                throw;
            }
        }

        void LogApiError(ApiErrorException e, string message)
        {
            // For example, "Failed to get asset a1, code, text" followed by a new line and the
            // detailed message.
            Log.Error($"{message}, {e.Code}, {e.Message}{Environment.NewLine}{e.DetailedMessage}");
        }

        public MediaContent ReadAssetThumbnail(string assetId, double? thumbTime, DbMediaContentReference reference, MediaContentRequestParameters parameters)
        {
            // Null compares false in both checks and passes through. Negative times become 0, and
            // any positive time is rejected, so only the default thumbnail can be served.
            if (thumbTime < 0 ) thumbTime = 0;
            if (thumbTime > 0 ) throw new NotImplementedException("Thumbnail time is not supported");
            return this.GetAssetBlobContent(assetId, reference, parameters, asset => asset.ThumbnailBlobName);
        }
        public MediaContent ReadAssetOriginal(string assetId, DbMediaContentReference reference, MediaContentRequestParameters parameters)
        {
            return this.GetAssetBlobContent(assetId, reference, parameters, asset => asset.OriginalBlobName);
        }

        /// <summary>
        /// The selector chooses which of the asset's blob names to serve, so thumbnail and original
        /// share one read path.
        /// </summary>
        MediaContent GetAssetBlobContent(string assetId, DbMediaContentReference reference, MediaContentRequestParameters parameters, Func<Asset, string> blobSelector)
        {
            // An empty or null id is rejected before any service call.
            if (string.IsNullOrEmpty(assetId))
            {
                throw new ArgumentNullException(nameof(assetId));
            }

            var asset = this.GetAsset(assetId) ?? throw new QuasaRoCoreException("Asset " + assetId + " was not found in media service");
            var blobName = blobSelector(asset);

            // A missing container or blob name is treated as unfinished conversion and raised as a
            // temporary error rather than a missing asset.
            if (string.IsNullOrEmpty(asset.ContainerName) || string.IsNullOrEmpty(blobName))
            {
                throw new TemporaryConversionException("Conversion in progress");
            }

            var blobHelper = new AzureStorageBlob(asset.ContainerName, StorageCredentials);

            // The SAS branch reads no bytes. It returns a redirect to a time-limited blob URL, and
            // a zero or negative duration is rejected.
            if (parameters.RequestFormat == QuasaRo.Abstractions.MediaContentRequestFormat.UriWithSasToken)
            {
                if (parameters.SasTokenDuration <= 0)
                {
                    throw new ArgumentException("SasTokenDuration must be greater than zero for UriWithSasToken requests.", nameof(parameters));
                }

                var sasBlobUri = blobHelper.GetBlobWithSasUri(blobName, parameters.SasTokenDuration);

                return new ExternalMediaContent(reference) { RedirectUrl = sasBlobUri.ToString() };
            }

            // The local cache is checked first, keyed by the reference and the requested offset
            // and length.
            var sourceBlob = LocalContentCache.Instance.GetContentSource(reference, parameters.Offset, parameters.Length);
            if (sourceBlob == null)
            {
                // Only Memory requests try the blob download cache, and that call takes no offset
                // or length.
                if (parameters.RequestFormat == QuasaRo.Abstractions.MediaContentRequestFormat.Memory)
                {
                    sourceBlob = blobHelper.ReadOrDownloadCachedBlob(blobName, reference);
                }

                if (sourceBlob == null)
                {
                    // Memory requests reach this point only when the download cache returned
                    // nothing; every other format asks the ranged read for streams.
                    bool returnStreams = parameters.RequestFormat != QuasaRo.Abstractions.MediaContentRequestFormat.Memory;
                    sourceBlob = blobHelper.GetBlobRange(blobName, parameters.Offset, parameters.Length, null, returnStreams);
                }
            }

            return new LantavanPlayAssetContent(reference, sourceBlob);
        }

        public LantavanPlayStorageValue CreateAssetFromBlob(CloudBlockBlob sourceBlob)
        {
            // Synchronous wrapper that blocks on the async call with no cancellation.
            return CreateAssetFromBlobAsync(sourceBlob, CancellationToken.None).Result;
        }

        public async Task<LantavanPlayStorageValue> CreateAssetFromBlobAsync(CloudBlockBlob sourceBlob, CancellationToken cancellationToken)
        {
            if (sourceBlob == null) throw new ArgumentNullException(nameof(sourceBlob), "The source blob cannot be null.");

            // The service builds the asset from the existing blob, identified by its container and
            // blob name.
            var req = new PlayCreateAssetRequest
            {
                ContainerName = sourceBlob.Container.Name,
                BlobName = sourceBlob.Name
            };

            PlayCreateAssetResponse assetResponse;
            try
            {
                assetResponse = await this.Client.CreateAssetFromBlobAsync(req, cancellationToken).ConfigureAwait(false);
            }
            catch (ApiErrorException e)
            {
                LogApiError(e, $"Failed to create asset from blob {sourceBlob.Uri}");
                throw;
            }

            // The job id is returned alongside the asset id, so the caller can track the
            // conversion job.
            return new LantavanPlayStorageValue
            {
                AssetId = assetResponse.AssetId,
                JobId = assetResponse.JobId
            };
        }

        public AuxiliaryContent ReadAuxiliaryContent(LantavanPlayStorageValue value, string auxKey)
        {
            // Text tracks are matched by Key first, then audio transcriptions by SubtitlePath; the
            // first match wins and null means neither matched. Client errors in this method
            // propagate without being logged.
            var asset = this.Client.GetAsset(value.AssetId) ?? throw new QuasaRoCoreException("Asset " + value.AssetId + " was not found in media service");
            var textTrack = asset.TextTracks?.FirstOrDefault(tt => tt.Key == auxKey);

            if (textTrack != null)
            {
                var data = this.Client.GetTextTrackContent(value.AssetId, auxKey);
                // Kind and Disabled are lowercased, so a disabled track carries "true".
                return new AuxiliaryContent
                {
                    Key = auxKey,
                    Properties = new Dictionary<string, string>
                    {
                        { "label", textTrack.Name },
                        { "srclang", textTrack.Language },
                        { "kind", textTrack.Kind.ToString().ToLowerInvariant() },
                        { "disabled", textTrack.Disabled.ToString().ToLowerInvariant() }
                    },
                    ContentType = ContentTypeVtt,
                    Data = data,
                    ETag = CalculateEntityTag(asset.LastModified, data.Length)
                };
            }

            // Transcriptions are looked up only when no text track has this key.
            var transcription = asset.AudioTranscriptions?.FirstOrDefault(t => t.SubtitlePath == auxKey);
            if (transcription != null)
            {
                var data = this.Client.GetAudioTranscriptionContent(value.AssetId, auxKey);
                return new AuxiliaryContent
                {
                    Key = auxKey,
                    Properties = new Dictionary<string, string>
                    {
                        { "label", $"Speech to text track #{transcription.OriginalAudioStreamIndex}" },
                        { "srclang", transcription.Language },
                        { "kind", "speechToText" }
                    },
                    ContentType = ContentTypeVtt,
                    Data = data,
                    ETag = CalculateEntityTag(asset.LastModified, data.Length)
                };
            }

            return null;
        }

        public static string CalculateEntityTag(DateTimeOffset lastModified, long contentLength)
        {
            // Weak to collisions only when both the time and the length match. For example, 1000
            // ms and length 255 give "\"3e8-ff\"", both written in hexadecimal and wrapped in
            // quotes as an entity tag.
            return "\"" + lastModified.ToUnixTimeMilliseconds().ToString("x") + "-" + contentLength.ToString("x") + "\"";
        }

        public void Dispose()
        {
            // The null-conditional call and the reset let Dispose run twice without error.
            this.Client?.Dispose();
            this.Client = null;
        }

        public LantavanPlayUsage GetUsageStatistics()
        {
            try
            {
                return Client.GetUsageStatistics();
            }
            catch (ApiErrorException e)
            {
                LogApiError(e, "Failed to get usage statistics");
                throw;
            }
        }

        public void DeleteAsset(string assetId)
        {
            try
            {
                Client.DeleteAsset(assetId);
            }
            catch (ApiErrorException e)
            {
                LogApiError(e, "Failed to delete asset " + assetId);
                throw;
            }
        }
    }
}
