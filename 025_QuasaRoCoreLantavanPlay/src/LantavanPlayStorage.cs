/*
 * Stores uploaded videos as assets in Lantavan Play and serves them back, along with the text
 * tracks and speech-to-text subtitles attached to each asset. Most operations parse a reference's
 * MediaStorageValue into a LantavanPlayStorageValue and pass its AssetId to Helper or
 * Helper.Client. GetUrls and ReadAuxiliaryContent first swap a conversion reference for the
 * original-format reference of the same version. Load must run before anything that touches
 * Helper, because Load builds the helper from the plugin configuration and records the storage
 * type id. After a text-track or speech-to-text change, the asset's manifest URL is copied onto
 * the version's references and their modified dates are bumped.
 */
namespace QuasaRo.Core.Lantavan.Play
{
    using QuasaRo.Abstractions;
    using QuasaRo.Common;
    using QuasaRo.Common.Lib.Collections;
    using QuasaRo.Common.Data;
    using QuasaRo.Common.Html;
    using QuasaRo.Common.Lib;
    using QuasaRo.Common.Lib.StructureMap;
    using QuasaRo.Common.Lib.Web;
    using QuasaRo.Common.Serialization;
    using QuasaRo.Common.Services;
    using QuasaRo.Core.Azure;
    using QuasaRo.Core.Common;
    using QuasaRo.Core.Common.Data;
    using QuasaRo.Core.Common.DbEntities;
    using QuasaRo.Core.Common.Exceptions;
    using QuasaRo.Core.Common.Logging;
    using QuasaRo.Core.Common.Services;
    using QuasaRo.Core.Common.Storage;
    using QuasaRo.Core.Conversion;
    using QuasaRo.Core.DataAccess.Repositories;
    using Microsoft.WindowsAzure.Storage.Blob;
    using Newtonsoft.Json;
    using global::Lantavan.Plus.Play.Common;
    using global::Lantavan.Plus.Play.Common.Data;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using IMediaContentService = QuasaRo.Core.Common.Services.IMediaContentService;
    using IMediaFormatService = QuasaRo.Common.Services.IMediaFormatService;
    using Properties;

    /// <summary>
    /// Keeps videos as assets in Lantavan Play. Only the original-format reference owns an asset;
    /// conversion references are JSON records pointing at it.
    /// </summary>
    public class LantavanPlayStorage : MediaStorageBase, IConfigurableCorePlugin, ICorePlugin, IAuxiliaryMediaStorage, IMediaStorage
    {
        /// <summary>
        /// Passed only as a format argument to the near-capacity and passed-capacity messages in
        /// GetLicenseAgreement.
        /// </summary>
        private const string ContactUrl = "https://vendor.example/contact-video";
        private static readonly ILog Log = LogManager.GetLogger(typeof(LantavanPlayStorage));

        /// <summary>
        /// Backing fields for the lazily resolved properties below; each is filled from
        /// IVObjectFactory on first access rather than in the constructor.
        /// </summary>
        private IApplicationInstanceCache _applicationInstance;
        private IMediaContentService _mediaContentService;
        private IMediaFormatService _mediaFormatService;
        /// <summary>
        /// Plugin id copied in Load; it keys the converter engine lookup and appears in the license
        /// messages. It stays zero until Load has run.
        /// </summary>
        private int _storageTypeId;
        /// <summary>
        /// Resolved eagerly in the constructor, unlike the three lazily cached services above.
        /// </summary>
        private readonly IMediaContentRepository _mediaContentRepository;
        /// <summary>
        /// Fixed at one day by the constructor.
        /// </summary>
        internal readonly TimeSpan RequeueJobTimeout;

        /// <summary>
        /// Null until Load creates it, so every call that reaches the Lantavan Play client depends
        /// on Load having run first.
        /// </summary>
        internal LantavanPlayHelper Helper { get; private set; }

        /// <summary>
        /// Resolves the service on the first read and caches it in the field; later reads reuse the
        /// same instance.
        /// </summary>
        protected IApplicationInstanceCache ApplicationInstance => _applicationInstance ?? (_applicationInstance = IVObjectFactory.GetInstance<IApplicationInstanceCache>());

        protected IMediaContentService MediaContentService => _mediaContentService ?? (_mediaContentService = IVObjectFactory.GetInstance<IMediaContentService>());

        protected IMediaFormatService MediaFormatService => _mediaFormatService ?? (_mediaFormatService = IVObjectFactory.GetInstance<IMediaFormatService>());

        /// <summary>
        /// Only the repository and the timeout are set here; configuration and Helper arrive later
        /// through Load.
        /// </summary>
        public LantavanPlayStorage()
        {
            _mediaContentRepository = IVObjectFactory.GetInstance<IMediaContentRepository>();
            RequeueJobTimeout = TimeSpan.FromDays(1);
        }

        /// <summary>
        /// Content already held in Lantavan Play is accepted as is. Anything else must be a binary
        /// HTTP upload whose content type is a video.
        /// </summary>
        public override bool CanStoreMedia(MediaContent content)
        {
            if (content is ILantavanPlayContent)
            {
                return true;
            }

            // A binary upload is the only other accepted shape; for any other MediaContent subtype
            // this returns false without looking at the content type.
            if (!(content is BinaryHttpMediaContent binary))
            {
                return false;
            }

            return CanStoreMediaBasedOnContentType(binary.ContentType);
        }

        /// <summary>
        /// Public and static so the same video content-type rule can be applied before a storage
        /// instance exists.
        /// </summary>
        public static bool CanStoreMediaBasedOnContentType(string contentType)
        {
            return QuasaRo.Common.Lib.Web.ContentTypeUtil.IsVideo(contentType);
        }

        /// <summary>
        /// Turns an uploaded binary video into an Lantavan Play asset. On entry MediaStorageValue
        /// must hold the plain upload content id; on exit it holds the JSON storage value of the
        /// created asset. The content source must be an Azure blob, because the asset is created
        /// directly from that blob.
        /// </summary>
        public override void StoreMedia(MediaContent content)
        {
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }

            // Already an Lantavan Play asset, so there is nothing to upload and the storage value
            // is left as it is.
            if (content is ILantavanPlayContent)
            {
                return;
            }

            if (!(content is BinaryHttpMediaContent binary))
            {
                throw new ArgumentException("Can only store BinaryMediaContentBase-based content.", nameof(content));
            }

            if (!(binary.ContentSource is IAzureBlobMediaContentSource source))
            {
                throw new NotImplementedException("Needs a IAzureBlobMediaContentSource as content source to work");
            }

            var upload = IVObjectFactory.GetInstance<IUpload>();
            // The id checks run after IUpload is resolved but before anything is written, so a
            // rejected call leaves the stored value unchanged.
            if (string.IsNullOrEmpty(content.MediaStorageValue))
            {
                throw new ApplicationException("Missing MediaStorageValue on uploaded video");
            }
            // A value that is already a JSON object means an asset storage value was written
            // earlier, so it cannot serve as an upload content id.
            if (content.MediaStorageValue.IsJsonObject())
            {
                throw new ApplicationException("The current MediaStorageVault is not a uploadContentId. " + content.MediaContentReferenceId);
            }
            string uploadContentId = content.MediaStorageValue;

            var handle = new UploadContentId(uploadContentId);
            // The upload handle for the content id is marked as a normal transfer before the asset
            // is created.
            upload.SetStorageUploadHandleType(handle, StorageUploadHandleTypes.NormalTransfer);

            LantavanPlayStorageValue savedStorageValue = Helper.CreateAssetFromBlob(source.Blob);

            // Overwrites the upload content id. A second StoreMedia call on the same content would
            // then fail the JSON check above.
            content.MediaStorageValue = savedStorageValue.ToJson();
        }

        /// <summary>
        /// Handles two kinds of request, chosen by the "operation" property. If the property is
        /// set, only "speechToText" is accepted and starts a transcription job; any other value
        /// throws NotSupportedException. If it is missing or empty, the content is stored as a text
        /// track on the asset, built from its "kind", "label" and "srclang" properties.
        /// </summary>
        public void StoreAuxiliaryContent(DbMediaContentReference reference, AuxiliaryContent content)
        {
            var storageValue = LantavanPlayStorageValue.Parse(reference.MediaStorageValue) ?? throw new QuasaRoCoreException("Failed to parse MediaServiceStorageValue");

            var operation = content.Properties.Get("operation", null);
            if (!string.IsNullOrEmpty(operation))
            {
                if (operation == "speechToText")
                {
                    var lang = content.Properties.Get("srclang", null);
                    StartSpeechToTextOperation(reference, lang);
                    return;
                }

                throw new NotSupportedException("Operation " + operation + " is not supported");
            }

            var disabled = false;
            // The track counts as disabled only when "disabled" equals "true" in any letter case;
            // a value such as "1" or "yes" leaves it enabled.
            if (content.Properties.TryGetValue("disabled", out var valueAsString))
            {
                if (string.Equals(valueAsString, true.ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    disabled = true;
                }
            }

            var track = new PlayStoreTextTrackRequest
            {
                Key = content.Key,
                FileContent = content.Data,
                Kind = (PlayTextTrackKind) Enum.Parse(typeof(PlayTextTrackKind), content.Properties["kind"], true),
                Name = content.Properties["label"],
                Language = content.Properties["srclang"],
                Disabled = disabled
            };

            Helper.Client.StoreTextTrack(storageValue.AssetId, track);

            // The manifest URL is refreshed first, because it rewrites the storage values of the
            // JSON conversion references; bumping their modified dates afterwards marks those
            // rewritten records as changed.
            UpdateManifestUrlOnAllConversions(reference);
            UpdateModifiedOnAllConversions(reference);
        }

        /// <summary>
        /// Reloads the reference from the repository so the newest storage value is used, not the
        /// copy the caller passed in. A transcription job is requested only when the asset's first
        /// audio transcription has no subtitle path. The manifest and modified-date updates run
        /// either way.
        /// </summary>
        private void StartSpeechToTextOperation(DbMediaContentReference reference, string language)
        {
            reference = _mediaContentRepository.GetMediaContentReference(reference.MediaContentReferenceId);
            var storageValue = LantavanPlayStorageValue.Parse(reference.MediaStorageValue);
            var assetId = storageValue.AssetId;
            var asset = Helper.GetAsset(assetId);
            // Only the first transcription is checked; if the list is null or empty, hasSubtitle
            // is false and a job is requested.
            var hasSubtitle = !string.IsNullOrEmpty(asset.AudioTranscriptions?.FirstOrDefault()?.SubtitlePath);
            if (!hasSubtitle)
            {
                Helper.Client.EnsureAudioTranscriptionJob(assetId, language);
            }

            UpdateManifestUrlOnAllConversions(reference);
            UpdateModifiedOnAllConversions(reference);
        }

        /// <summary>
        /// Removes one text track by key, then pushes the manifest URL and modified dates out to
        /// the version's conversion references, as StoreAuxiliaryContent does.
        /// </summary>
        public virtual void DeleteAuxiliaryContent(DbMediaContentReference reference, string key)
        {
            var storageValue = LantavanPlayStorageValue.Parse(reference.MediaStorageValue) ?? throw new QuasaRoCoreException("Failed to parse MediaServiceStorageValue");
            Helper.Client.DeleteTextTrack(storageValue.AssetId, key);

            UpdateManifestUrlOnAllConversions(reference);
            UpdateModifiedOnAllConversions(reference);
        }

        /// <summary>
        /// Returns the asset's text tracks followed by its audio transcriptions, each as an
        /// AuxiliaryContentInfo. Every URL is then rewritten by SetUrl, using a RenderContext built
        /// from urlBase. The result is never null; an asset with no tracks and no transcriptions
        /// yields an empty list.
        /// </summary>
        public IList<AuxiliaryContentInfo> ListAuxiliaryContent(DbMediaContentReference reference, Uri urlBase)
        {
            var storageValue = LantavanPlayStorageValue.Parse(reference.MediaStorageValue) ?? throw new QuasaRoCoreException("Failed to parse MediaServiceStorageValue");

            var rc = new RenderContext();
            rc.UpdateFromUrl(urlBase.ToString());
            var asset = Helper.Client.GetAsset(storageValue.AssetId);
            if (asset == null)
            {
                throw new QuasaRoCoreException("Failed to get asset " + storageValue.AssetId + " from Lantavan Play");
            }
            // If TextTracks is null, the ?. chain yields null and the list is replaced with an
            // empty one below.
            var items = asset.TextTracks?.Select(t =>
            {
                var item = new AuxiliaryContentInfo
                {
                    Key = t.Key,
                    Url = t.Uri,
                    Properties = new Dictionary<string, string> { { "label", t.Name }, { "kind", t.Kind.ToString().ToLowerInvariant() }, { "srclang", t.Language }}
                };
                if (t.Disabled)
                {
                    // "disabled" is only present when true; an enabled track has no such property
                    // rather than "false".
                    item.Properties.Add("disabled", "true");
                }

                return item;
            })?.ToList();

            if (items == null)
            {
                items = new List<AuxiliaryContentInfo>();
            }

            var transcriptions = asset.AudioTranscriptions ?? new List<AudioTranscriptionInfo>();
            foreach (var transcription in transcriptions)
            {
                // A transcription has no separate key, so its subtitle path serves as both key and
                // URL.
                var transcriptionInfo = new AuxiliaryContentInfo
                {
                    Key = transcription.SubtitlePath,
                    Url = transcription.SubtitlePath
                };
                transcriptionInfo.Properties.Add("kind", "speechToText");
                if (!string.IsNullOrEmpty(transcription.Language))
                {
                    transcriptionInfo.Properties.Add("srclang", transcription.Language);
                }

                // Progress below 100 adds an in-progress message; progress is always added as a
                // string. For example, progress 40 gives a message plus "40", and progress 100
                // gives "100" with no message.
                if (transcription.Progress < 100)
                {
                    transcriptionInfo.Properties.Add("message", Resources.AudioAnalysisInProgress);
                }

                transcriptionInfo.Properties.Add("progress", transcription.Progress.ToString());

                items.Add(transcriptionInfo);
            }

            foreach (var item in items)
            {
                item.SetUrl(reference, rc);
            }

            return items;
        }

        /// <summary>
        /// Tries several paths in order. A name ending in ".aux.&lt;key&gt;" returns that auxiliary
        /// content. A JSON content type returns the conversion record itself. An original-format
        /// reference asked for ".json" goes through the converter engine. Anything else reads the
        /// asset's original video.
        /// </summary>
        public override MediaContent ReadMediaContent(DbMediaContentReference reference, MediaContentRequestParameters parameters)
        {
            var auxiliaryContent = ReadAuxiliaryContent(reference, parameters);
            if (auxiliaryContent != null)
            {
                return auxiliaryContent;
            }

            // JSON references are conversion records, so their storage value is not parsed as an
            // asset value here.
            if (reference.ContentType == "application/json")
            {
                return new LantavanPlayContent(reference);
            }

            var storageValue = LantavanPlayStorageValue.Parse(reference.MediaStorageValue) ?? throw new QuasaRoCoreException("Failed to parse MediaServiceStorageValue");

            // The extension comparison ignores case, so ".JSON" also takes the converter path.
            if (reference.MediaFormatId == ApplicationInstance.OriginalFormat.Id &&
                string.Equals(parameters.Extension, ".json", StringComparison.InvariantCultureIgnoreCase))
            {
                // The engine is looked up by this plugin's storage type id, which Load sets; a
                // missing engine throws a conversion exception instead of falling back to the
                // original read.
                var engine = LantavanPlayConverterEngineCache.Instance.GetConverterEngine(_storageTypeId);
                var result = engine ?? throw new QuasaRoConversionException($"Cannot get engine for MediaStorageType id {this._storageTypeId}");
                return result.ConvertVideo(reference, new WebMediaFormat());
            }

            return Helper.ReadAssetOriginal(storageValue.AssetId, reference, parameters);
        }

        /// <summary>
        /// Conversion references own no asset, so for any non-original format the original
        /// reference of the same version supplies the asset id. If the asset cannot be fetched, a
        /// QuasaRoCoreException is thrown.
        /// </summary>
        public (string ManifestUrl, string ThumbnailUrl) GetUrls(DbMediaContentReference reference)
        {
            var originalReference = reference;
            if (reference.MediaFormatId != ApplicationInstance.OriginalFormat.Id)
            {
                originalReference = MediaContentService.GetOriginalMediaContentReference(reference.VersionId);
            }

            var storageValue = LantavanPlayStorageValue.Parse(originalReference.MediaStorageValue);

            var asset = Helper.Client.GetAsset(storageValue.AssetId) ?? throw new QuasaRoCoreException("Failed to get asset " + storageValue.AssetId + " from Lantavan Play");
            return (asset.ManifestUrl, asset.ThumbnailUrl);
        }

        /// <summary>
        /// Returns null when the request does not address auxiliary content, so ReadMediaContent
        /// moves on to its other paths. Otherwise it either returns the content or throws.
        /// </summary>
        private MediaContent ReadAuxiliaryContent(DbMediaContentReference reference, MediaContentRequestParameters parameters)
        {
            if (string.IsNullOrEmpty(parameters?.Name))
            {
                return null;
            }

            // The regex takes the key after the leftmost ".aux."; for example, "clip.aux.en-sub"
            // gives key "en-sub", and "a.aux.b.aux.c" gives "b.aux.c".
            var regexMatch = Regex.Match(parameters.Name, @"\.aux\.(?<key>.+)$");
            if (!regexMatch.Success)
            {
                return null;
            }

            var key = regexMatch.Groups["key"].Value;

            var originalReference = reference;
            if (reference.MediaFormatId != ApplicationInstance.OriginalFormat.Id)
            {
                originalReference = MediaContentService.GetOriginalMediaContentReference(reference.VersionId);
            }

            var storageValue = LantavanPlayStorageValue.Parse(originalReference.MediaStorageValue);

            var auxiliaryContent = Helper.ReadAuxiliaryContent(storageValue, key);

            // A name that matched the aux pattern but has no content throws instead of returning
            // null, so the request does not fall through to the video itself.
            if (auxiliaryContent == null || string.IsNullOrEmpty(auxiliaryContent.Key))
            {
                throw new AuxiliaryContentNotFoundException("No auxiliary content with key " + key +
                                                            " for reference " + reference.MediaContentReferenceId +
                                                            " (" + originalReference.MediaContentReferenceId +
                                                            ") was found");
            }

            // The data is wrapped in a buffered in-memory source, with the content type and ETag
            // taken from the auxiliary content.
            return new BinaryHttpMediaContent
            {
                ContentType = auxiliaryContent.ContentType,
                ETag = auxiliaryContent.ETag,
                ContentSource = new BufferedMediaContentSource(auxiliaryContent.Data)
            };
        }

        /// <summary>
        /// Only the original-format reference owns an asset, so removing a conversion reference
        /// deletes nothing in Lantavan Play. An unparsable or blank storage value is also skipped.
        /// </summary>
        public override void RemoveMediaContent(DbMediaContentReference reference)
        {
            if (reference.MediaFormatId == ApplicationInstance.OriginalFormat.Id)
            {
                var storageValue = LantavanPlayStorageValue.Parse(reference.MediaStorageValue);
                if (storageValue != null)
                {
                    DeleteAsset(storageValue.AssetId);
                }
            }
        }

        /// <summary>
        /// A blank id returns without calling the service. A 404 from the API counts as already
        /// deleted, so removal can be repeated; any other API error is rethrown.
        /// </summary>
        private void DeleteAsset(string assetId)
        {
            if (string.IsNullOrWhiteSpace(assetId))
            {
                return; // Nothing to remove;
            }

            try
            {
                Helper.Client.DeleteAsset(assetId);
            }
            catch (ApiErrorException ae)
            {
                if (ae.Code == 404)
                {
                    return;
                }

                throw;
            }
        }

        public override bool CanDeleteContent()
        {
            return true;
        }

        public override bool CanReadBinaryContent()
        {
            return true;
        }

        /// <summary>
        /// Left empty; configuration happens in Load instead.
        /// </summary>
        public override void Init(IServiceFactory serviceFactory)
        {
        }

        /// <summary>
        /// Must run before any method that uses Helper. It stores the plugin id and builds the
        /// helper from the plugin's JSON configuration.
        /// </summary>
        public void Load(ICorePluginInfo pluginInfo)
        {
            _storageTypeId = pluginInfo.Id;
            var configuration = QuasaRo.Common.Serialization.JsonConverter.Default.Deserialize<LantavanPlayConfiguration>(pluginInfo.Config);
            Helper = LantavanPlayHelper.Create(configuration);
        }

        /// <summary>
        /// Queries usage statistics from the service on each call; the tier is not cached.
        /// </summary>
        public VideoServiceTier GetTier()
        {
            return Helper.GetUsageStatistics().Tier;
        }

        /// <summary>
        /// Chooses the message from the ratio of encoded hours to maximum hours. Below 0.90 it
        /// keeps showing an info message with the percentage. From 0.90 up to just under 1.0 it
        /// shows a near-capacity warning. From 1.0 on it shows a passed-capacity warning. For
        /// example, a ratio of 0.9 is not below 0.90, so it gets the near-capacity warning with 90.
        /// </summary>
        public override StorageLicenseAgreement GetLicenseAgreement()
        {
            try
            {
                var stats = Helper.GetUsageStatistics();
                var ratio = stats.TotalEncodedHours / stats.MaxHours;
                // The percentage is rounded to the nearest whole number; it is shown in the first
                // two messages only.
                var maxFractionPercent = (int)Math.Round(ratio * 100);
                if (ratio < 0.90)
                {
                    return new StorageLicenseAgreement
                    {
                        MessageType = StorageLicenseAgreementMessageType.KeepShowing,
                        UploadLicenseMessage = string.Format(Resources.StorageInfo, maxFractionPercent, this._storageTypeId)
                    };
                }

                if (ratio < 1.0)
                {
                    return new StorageLicenseAgreement
                    {
                        MessageType = StorageLicenseAgreementMessageType.ShowTimeChangeable,
                        UploadLicenseMessage = string.Format(Resources.StorageNearCapacityWarning, maxFractionPercent, this._storageTypeId, ContactUrl)
                    };
                }

                return new StorageLicenseAgreement
                {
                    MessageType = StorageLicenseAgreementMessageType.ShowTimeChangeable,
                    UploadLicenseMessage = string.Format(Resources.StoragePassedCapacityWarning, this._storageTypeId, ContactUrl)
                };
            }
            catch (Exception ex)
            {
                // Any failure, including a Helper that Load never created, is logged and turned
                // into a changeable warning carrying the exception message instead of propagating.
                Log.Error("Error connecting to Lantavan Play", ex);
                return new StorageLicenseAgreement
                {
                    MessageType = StorageLicenseAgreementMessageType.ShowTimeChangeable,
                    UploadLicenseMessage = "Error connecting to Lantavan Play: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Copies the asset's current manifest URL into the original reference's storage value. It
        /// then overwrites the storage value of every non-original JSON reference in the version
        /// with a single-source player record pointing at that manifest. It returns early when the
        /// asset has no manifest yet or the stored URL already matches, so repeated calls write
        /// nothing.
        /// </summary>
        private void UpdateManifestUrlOnAllConversions(DbMediaContentReference reference)
        {
            var storageValue = LantavanPlayStorageValue.Parse(reference.MediaStorageValue) ?? throw new QuasaRoCoreException("Failed to parse MediaServiceStorageValue");
            var asset = Helper.Client.GetAsset(storageValue.AssetId);
            if (string.IsNullOrEmpty(asset.ManifestUrl) || storageValue.Url == asset.ManifestUrl)
            {
                return;
            }

            storageValue.Url = asset.ManifestUrl;

            reference.MediaStorageValue = storageValue.ToJson();
            MediaContentService.UpdateReference(reference);

            var data = new LantavanPlayData
            {
                Sources = new[]
                {
                    new Html5VideoSource
                    {
                        // The manifest is published as an HLS source, which is what the
                        // "application/x-mpegURL" type denotes.
                        Src = asset.ManifestUrl,
                        Type = "application/x-mpegURL"
                    }
                }
            };

            // Only non-original references with the JSON content type are conversion records;
            // other references in the version are left untouched.
            var items = _mediaContentRepository.GetMediaReferences(reference.VersionId).Where(m => m.MediaFormatId != ApplicationInstance.OriginalFormat.Id && m.ContentType == "application/json").ToList();
            foreach (var item in items)
            {
                // Each record is replaced as a whole, so any other fields it held are lost.
                item.MediaStorageValue = JsonConvert.SerializeObject(data);
                MediaContentService.UpdateReference(item);
            }
        }

        /// <summary>
        /// A null reference or one without a storage type id returns at once; the ?? true makes a
        /// null reference count as "no id".
        /// </summary>
        private void UpdateModifiedOnAllConversions(MediaContentBase reference)
        {
            if (!reference?.MediaStorageTypeId.HasValue ?? true)
            {
                return;
            }

            // The reference itself is stamped with the current UTC time first, then the repository
            // updates the JSON references of the same version and storage type.
            _mediaContentRepository.UpdateReference(reference.MediaContentReferenceId, mcr => mcr.DateModified = DateTime.UtcNow);

            var items = _mediaContentRepository.UpdateDateModifiedOnMatchingItems(reference.VersionId, reference.MediaStorageTypeId.Value, "application/json");
            // The count falls back to 0 if the repository returns null.
            Log.Debug($"Updated date modified on {items?.Count ?? 0} items");
        }

        /// <summary>
        /// Calls the service to build a usage summary, so it can be slow. On any failure it logs a
        /// warning and returns the exception message instead of throwing.
        /// </summary>
        public override string ToString()
        {
            try
            {
                var statistics = Helper.GetUsageStatistics();
                return $"Tier: {statistics.Tier} Currently uploaded: {HoursToString(statistics.TotalUploadedHours)}, encoded:{HoursToString(statistics.TotalEncodedHours)} of {HoursToString(statistics.MaxHours)}";
            }
            catch(Exception ex)
            {
                Log.Warn("Failed to calculate total used time", ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Values under one hour are shown in minutes with one decimal; for example, 0.25 gives
        /// "15.0 min" and 1.5 gives "1.5 h".
        /// </summary>
        private static string HoursToString(double hours)
        {
            if (hours < 1)
            {
                return $"{hours * 60:0.0} min";
            }

            return $"{hours:0.0} h";
        }
    }
}
