/*
 * Keeps video media in Azure Media Services and serves it back as player data, primary asset
 * content, or auxiliary text files such as caption tracks. Load builds the helper from plugin
 * configuration, and every asset, job and auxiliary operation goes through that helper. State
 * about each reference is kept as a JSON storage value on the database reference. Every change to
 * it is written through UpdateReference callbacks that re-parse the stored JSON, change one part,
 * and serialize it again. Speech-to-text tracks are started on request and then polled whenever
 * auxiliary content is listed, which moves them from in-progress to finished, or requeues them
 * after a failure.
 */
using QuasaRo.Core.Lantavan.Play;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.Collections;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.AzureMediaServices.Properties;
using QuasaRo.Core.AzureMediaServices.Vtt;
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
using QuasaRo.Core.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using IMediaContentService = QuasaRo.Core.Common.Services.IMediaContentService;
using IMediaFormatService = QuasaRo.Common.Services.IMediaFormatService;
using IMediaStorageService = QuasaRo.Core.Common.Services.IMediaStorageService;

namespace QuasaRo.Core.AzureMediaServices
{
    /// <summary>
    /// Storage plugin for video content. Helper is assigned only in Load, so Load must run before
    /// Tier or any method that reaches Helper.
    /// </summary>
    public class MediaServiceStorage : MediaStorageBase, IConfigurableCorePlugin, IAuxiliaryMediaStorage
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MediaServiceStorage));

        /// <summary>
        /// Fixed auxiliary key under which every speech-to-text track is stored and later found,
        /// whatever its language.
        /// </summary>
        private const string SpeechToTextAuxKey = "speechToText.vtt";

        private const string ContactUrl = "https://vendor.example/contact-video";

        private IApplicationInstanceCache _applicationInstance;
        /// <summary>
        /// Resolved from the object factory on first access and then reused for the life of this
        /// instance; MediaContentService and MediaFormatService below work the same way.
        /// </summary>
        protected IApplicationInstanceCache ApplicationInstance
            => _applicationInstance ?? (_applicationInstance = IVObjectFactory.GetInstance<IApplicationInstanceCache>());

        private IMediaContentService _mediaContentService;
        protected IMediaContentService MediaContentService => _mediaContentService ?? (_mediaContentService = IVObjectFactory.GetInstance<IMediaContentService>());

        private IMediaFormatService _mediaFormatService;
        protected IMediaFormatService MediaFormatService => _mediaFormatService ?? (_mediaFormatService = IVObjectFactory.GetInstance<IMediaFormatService>());

        internal MediaServiceHelperV3 Helper { get; private set; }

        public VideoServiceTier Tier => Helper.Tier;

        /// <summary>
        /// Plugin id set in Load; used to pick the converter engine, to scope usage metadata, and
        /// in user-facing messages.
        /// </summary>
        private int _storageTypeId;
        private readonly IDistributedLockFactory _distributedLockFactory;

        private readonly IMediaContentRepository _mediaContentRepository;

        private readonly IMetadataRepository _metadataRepository;

        private readonly IMetadataDefinitionCache _metadataDefinitionCache;

        /// <summary>
        /// How long a canceled or failed speech-to-text job must have been over before it is
        /// removed and allowed to restart; set to one day in the constructor.
        /// </summary>
        internal readonly TimeSpan RequeueJobTimeout;

        public MediaServiceStorage()
        {
            _distributedLockFactory = IVObjectFactory.GetInstance<IDistributedLockFactory>();
            _mediaContentRepository = IVObjectFactory.GetInstance<IMediaContentRepository>();
            _metadataRepository = IVObjectFactory.GetInstance<IMetadataRepository>();
            _metadataDefinitionCache = IVObjectFactory.GetInstance<IMetadataDefinitionCache>();
            RequeueJobTimeout = TimeSpan.FromDays(1);
        }

        /// <summary>
        /// Content that is already an Azure media service item is accepted as is; otherwise only
        /// binary HTTP content whose content type counts as video is accepted.
        /// </summary>
        public override bool CanStoreMedia(MediaContent content)
        {
            if (content is IAzureMediaServiceContent)
            {
                return true;
            }
            if (!(content is Common.Data.BinaryHttpMediaContent httpContent))
            {
                return false;
            }
            return CanStoreMediaBasedOnContentType(httpContent.ContentType);
        }

        public static bool CanStoreMediaBasedOnContentType(string contentType)
        {
            return QuasaRo.Common.Lib.Web.ContentTypeUtil.IsVideo(contentType);
        }

        public override void StoreMedia(MediaContent content)
        {
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }
            // Content already held by the service needs no upload, so it returns without setting a
            // storage value.
            if (content is IAzureMediaServiceContent)
            {
                return;
            }
            if (!(content is Common.Data.BinaryHttpMediaContent httpContent))
            {
                throw new ArgumentException("Can only store BinaryMediaContentBase-based content.", nameof(content));
            }
            // The asset name comes from the content, so storing the same content twice maps to the
            // same asset.
            string assetName = Helper.GenerateAssetName(content);
            if (!(httpContent.ContentSource is IAzureBlobMediaContentSource blobContentSource))
            {
                throw new NotImplementedException("Needs a IAzureBlobMediaContentSource as content source to work");
            }
            // If an asset of that name exists, the helper checks it against the blob and reuses
            // it; a null result means the asset belongs to something else, and storing fails.
            var existingAsset = Helper.GetAsset(assetName);
            MediaServiceStorageValue storageValue;
            if (existingAsset != null)
            {
                storageValue = Helper.VerifyAlreadyUploadedAssetFromBlob(blobContentSource.Blob, existingAsset);
                if (storageValue == null)
                {
                    throw new QuasaRoCoreException("Asset with name " + assetName + " already exists");
                }
            }
            else
            {
                storageValue = Helper.CreateAssetFromBlob(blobContentSource.Blob, assetName);
            }
            // The storage value JSON becomes the content's storage value, which all later read,
            // list and remove calls parse again.
            content.MediaStorageValue = storageValue.ToJson();
        }

        public void StoreAuxiliaryContent(DbMediaContentReference reference, AuxiliaryContent content)
        {
            var storageValue =
                MediaServiceStorageValue.Parse(reference.MediaStorageValue);
            if (storageValue == null)
            {
                throw new QuasaRoCoreException("Failed to parse MediaServiceStorageValue");
            }

            // A non-empty operation property turns the call into a command: "speechToText" starts
            // an audio analysis job for the srclang property and stores no data, any other
            // operation throws, and an empty one stores the content data itself.
            var auxOperation = content.Properties.Get("operation");
            if (!string.IsNullOrEmpty(auxOperation))
            {
                if (auxOperation == "speechToText")
                {
                    var language = content.Properties.Get("srclang");
                    StartSpeechToTextOperation(reference, language, storageValue);
                    return;
                }
                throw new NotSupportedException($"Operation {auxOperation} is not supported");
            }
            // The data is written to the service first; only then is its info recorded in the
            // reference, so the reference never lists a key whose data was not stored.
            Helper.StoreAuxiliaryContent(storageValue, content);
            // The callback parses the reference's current JSON instead of reusing storageValue, so
            // other parts of the value changed meanwhile are kept and only this key's info is
            // replaced.
            _mediaContentRepository.UpdateReference(reference.MediaContentReferenceId, (updatedReference) =>
                {
                    var updatedStorageValue =
                        MediaServiceStorageValue.Parse(updatedReference.MediaStorageValue);
                    updatedStorageValue.SetAuxiliaryContentInfo(content);
                    updatedReference.DateModified = DateTime.UtcNow;
                    updatedReference.MediaStorageValue = updatedStorageValue.ToJson();
                }
            );
            // Bumping the modified date on this version's JSON conversions makes player data built
            // from them reflect the new track list.
            UpdateModifiedOnAllConversions(reference);
        }

        public virtual void DeleteAuxiliaryContent(DbMediaContentReference reference, string key)
        {
            MediaServiceStorageValue storageValue =
                MediaServiceStorageValue.Parse(reference.MediaStorageValue);
            if (storageValue == null)
            {
                throw new QuasaRoCoreException("Failed to parse MediaServiceStorageValue");
            }
            // Deletes the stored data first, then removes the key from the reference using the
            // same re-parse pattern as StoreAuxiliaryContent.
            Helper.DeleteAuxiliaryContent(storageValue, key);
            _mediaContentRepository.UpdateReference(reference.MediaContentReferenceId, (updatedReference) =>
                {
                    MediaServiceStorageValue updatedStorageValue =
                        MediaServiceStorageValue.Parse(updatedReference.MediaStorageValue);
                    updatedStorageValue.DeleteAuxiliaryContentInfo(key);
                    updatedReference.MediaStorageValue = updatedStorageValue.ToJson();
                }
            );
            UpdateModifiedOnAllConversions(reference);
        }

        private void UpdateModifiedOnAllConversions(DbMediaContentReference reference)
        {
            // A null reference or one with no storage type id has nothing to match against, so no
            // dates change.
            if (reference?.MediaStorageTypeId == null)
            {
                return;
            }
            // Matches items of the same version on the same storage type whose content type is
            // "application/json", which are the player-data conversions.
            var updatedList = _mediaContentRepository.UpdateDateModifiedOnMatchingItems(reference.VersionId, reference.MediaStorageTypeId.Value, "application/json");
            Log.Debug($"Updated date modified on {updatedList?.Count ?? 0} items");
        }

        /// <summary>
        /// Builds one entry per stored auxiliary key, with URLs built from urlBase through a render
        /// context, then polls speech-to-text entries so their progress, message and properties are
        /// current before returning.
        /// </summary>
        public IList<AuxiliaryContentInfo> ListAuxiliaryContent(DbMediaContentReference reference, Uri urlBase)
        {
            MediaServiceStorageValue storageValue =
                MediaServiceStorageValue.Parse(reference.MediaStorageValue);
            if (storageValue == null)
            {
                throw new QuasaRoCoreException("Failed to parse MediaServiceStorageValue");
            }
            var result = new List<AuxiliaryContentInfo>();
            var renderContext = new QuasaRo.Common.Html.RenderContext();
            renderContext.UpdateFromUrl(urlBase.ToString());
            if (storageValue.AuxiliaryProperties != null && storageValue.AuxiliaryProperties.Count > 0)
            {
                foreach (var key in storageValue.AuxiliaryProperties.Keys)
                {
                    var props = storageValue.AuxiliaryProperties[key];
                    var auxInfo = new AuxiliaryContentInfo()
                    {
                        Key = key,
                        Properties = props,
                    };
                    auxInfo.SetUrl(reference, renderContext);
                    result.Add(auxInfo);
                }
            }
            UpdateSpeechToTextTrackAuxs(reference, result, storageValue, renderContext);
            return result;
        }

        /// <summary>
        /// Each entry is updated on its own; a failure is logged and swallowed, so one broken job
        /// never stops the listing, and the failing entry keeps the message set on it before the
        /// rethrow.
        /// </summary>
        private void UpdateSpeechToTextTrackAuxs(DbMediaContentReference reference, List<AuxiliaryContentInfo> list, MediaServiceStorageValue value, QuasaRo.Common.Html.RenderContext renderContext)
        {
            if (list == null || list.Count < 1)
            {
                return;
            }

            foreach (var aux in list)
            {
                try
                {
                    UpdateSpeechToTextAux(reference, value, renderContext, aux);
                }
                catch (Exception ex)
                {
                    Log.Warn("Failed to update speech to text track", ex);
                }
            }
        }

        private void UpdateSpeechToTextAux(DbMediaContentReference reference, MediaServiceStorageValue value, QuasaRo.Common.Html.RenderContext renderContext, AuxiliaryContentInfo aux)
        {
            // Only entries with a progress property of zero or more are still running
            // speech-to-text jobs; finished entries have had progress removed, so they return here
            // at once.
            var progress = aux.Properties.GetInt("progress", -1);

            if (progress < 0)
            {
                return;
            }

            var kind = aux.Properties.Get("kind");
            if (kind != "speechToText")
            {
                return;
            }

            var language = aux.Properties.Get("srclang");

            // With no audio conversion for the language, the job record was lost or removed after
            // a failure, so a new job is started and its progress and message are copied onto the
            // listed entry.
            var conversion = value.GetAudioConversion(language);
            if (conversion == null)
            {
                Log.Debug("Failed to find audio conversion for speech to text aux track with language " + language + ". Restarting");
                var restartedAux = StartSpeechToTextOperation(reference, language, value);
                // A null result means a conversion for this language now exists, so no new job was
                // started and this entry cannot be reset.
                if (restartedAux == null)
                {
                    throw new QuasaRoCoreException("Failed to start speech to text operation");
                }
                aux.Properties.Set("progress", restartedAux.Properties.Get("progress"));
                aux.Properties.Set("message", restartedAux.Properties.Get("message"));
                return;
            }
            // Set only when the job should be thrown away; the catch block reads it to decide
            // between reporting the failure and clearing the conversion so the next listing
            // restarts it.
            bool shouldRequeue = false;
            try
            {
                var job = Helper.GetJob(conversion.JobInfo);
                if (job == null)
                {
                    shouldRequeue = true;
                    throw new QuasaRoConversionException(
                        $"Job {conversion.JobInfo} was not found. Operation will be restarted");
                }
                else if (job.State == Microsoft.Azure.Management.Media.Models.JobState.Canceled)
                {
                    // The retry time is counted from the job's end time, or its last change if it
                    // has none. For example, a job canceled at 10:00 with the one-day timeout
                    // gives a retry time of 10:00 the next day; before that the message says how
                    // long remains, and from then on the conversion is removed.
                    var desiredRetryDate = (job.EndTime ?? job.LastModified).Add(RequeueJobTimeout);
                    var retryTime = desiredRetryDate.Subtract(DateTime.UtcNow);
                    if (retryTime <= TimeSpan.Zero)
                    {
                        shouldRequeue = true;
                    }
                    throw new QuasaRoConversionException($"Job {conversion.JobInfo} was canceled. Operation will be restarted{(shouldRequeue ? "" : " in " + TimeSpanUtil.Format(retryTime))}.");
                }
                else if (job.State == Microsoft.Azure.Management.Media.Models.JobState.Error)
                {
                    var desiredRetryDate = (job.EndTime ?? job.LastModified).Add(RequeueJobTimeout);
                    var retryTime = desiredRetryDate.Subtract(DateTime.UtcNow);
                    if (retryTime <= TimeSpan.Zero)
                    {
                        shouldRequeue = true;
                    }
                    // Each output's error is formatted and joined with newlines into the exception
                    // message, which the catch block also stores as the entry's message.
                    var errorString = job.Outputs.Select(o => MediaServiceHelperV3.FormatJobError(o.Error)).Join("\n");
                    throw new QuasaRoConversionException($"Job {conversion.JobInfo} failed.\n{errorString}\nOperation will be restarted{(shouldRequeue ? "" : " in " + TimeSpanUtil.Format(retryTime))}.");
                }
                else if (job.State != Microsoft.Azure.Management.Media.Models.JobState.Finished)
                {
                    // The helper's progress fraction is stored as a whole percentage; for example
                    // 0.437 becomes "44".
                    var curProgress = Helper.CalculateProgress(job);
                    aux.Properties.Set("progress", ((int)Math.Round(curProgress * 100, 0)).ToString());
                }
                else
                {
                    // Only the first output of a finished job is read, and it must be an asset
                    // output to hold the generated track.
                    var outputAsset = job.Outputs.FirstOrDefault() as Microsoft.Azure.Management.Media.Models.JobOutputAsset;
                    if (outputAsset == null)
                    {
                        throw new QuasaRoConversionException(
                            $"Job {conversion.JobInfo} produced no output assets.");
                    }
                    // A recorded asset name other than this job's output means the stored value no
                    // longer matches this job, so nothing is overwritten.
                    if (conversion.AssetName != null &&
                        conversion.AssetName != outputAsset.AssetName)
                    {
                        throw new QuasaRoConversionException(
                            "Storage value was already updated with another value. Expected null or " +
                            outputAsset.AssetName + " but was " + conversion.AssetName);
                    }

                    // The first poll after the job finishes records its output asset and clears
                    // the job info, so later polls read the asset directly and RemoveMediaContent
                    // has no job left to abort.
                    if (conversion.AssetName == null)
                    {
                        conversion.AssetName = outputAsset.AssetName;
                        _mediaContentRepository.UpdateReference(reference.MediaContentReferenceId, (r) =>
                        {
                            var storageValue =
                                MediaServiceStorageValue.Parse(r.MediaStorageValue);
                            var audioConversion = storageValue.GetAudioConversion(language);
                            audioConversion.AssetName = outputAsset.AssetName;
                            audioConversion.JobInfo = null;
                            r.MediaStorageValue = storageValue.ToJson();
                        }
                        );
                    }

                    var textTrackAux = Helper.ReadGeneratedTextTrackAsAuxiliaryContent(conversion.AssetName);
                    if (textTrackAux == null)
                    {
                        throw new QuasaRoConversionException("Cannot find generated text track from audio analyze");
                    }
                    // Only keys the entry does not already have are copied from the generated
                    // track, so kind and srclang keep the entry's values.
                    foreach (var textTrackAuxKey in textTrackAux.Properties.Keys.Where(key => !aux.Properties.ContainsKey(key)))
                    {
                        aux.Properties.Add(textTrackAuxKey, textTrackAux.Properties[textTrackAuxKey]);
                    }
                    // Removing progress marks the entry as finished, so later listings skip it at
                    // the progress check and no longer poll the job.
                    aux.Properties.Remove("progress");
                    aux.Properties.Remove("message");
                    aux.SetUrl(reference, renderContext);

                    _mediaContentRepository.UpdateReference(reference.MediaContentReferenceId, (r) =>
                        {
                            var storageValue =
                                MediaServiceStorageValue.Parse(r.MediaStorageValue);
                            storageValue.SetAuxiliaryContentInfo(aux);
                            r.DateModified = DateTime.UtcNow;
                            r.MediaStorageValue = storageValue.ToJson();
                        }
                    );
                    UpdateModifiedOnAllConversions(reference);
                }
            }
            catch (Exception ex)
            {
                // Removing the audio conversion and deleting its asset makes the next listing find
                // no conversion and start a new job for this language.
                if (shouldRequeue)
                {
                    AzureMediaServiceConversion restartConversion = null;
                    _mediaContentRepository.UpdateReference(reference.MediaContentReferenceId, (r) =>
                    {
                        var storageValue =
                            MediaServiceStorageValue.Parse(r.MediaStorageValue);
                        restartConversion = storageValue.RemoveAudioConversion(language);
                        r.MediaStorageValue = storageValue.ToJson();
                    }
);
                    if (restartConversion != null)
                    {
                        Helper.DeleteAsset(restartConversion.AssetName);
                    }
                    Log.Debug($"Removed audio conversion to allow retry of operation for media reference {reference.MediaContentReferenceId}");
                }
                // The message is set on the entry before rethrowing, so callers that swallow the
                // exception still show the reason on the track.
                aux.Properties.Set("message", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// One lock per reference, with a five-second timeout, so that two callers cannot start
        /// speech-to-text jobs for the same reference at the same time.
        /// </summary>
        private IDisposable AcquireLock(DbMediaContentReference reference)
        {
            return _distributedLockFactory.AcquireLock("MediaServiceStorage-Analytics-" + reference.MediaContentReferenceId, TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Returns the new in-progress entry, or null if a conversion for the language already
        /// exists; tiers below Standard cannot run this operation.
        /// </summary>
        private AuxiliaryContentInfo StartSpeechToTextOperation(DbMediaContentReference reference, string language, MediaServiceStorageValue value)
        {
            if (Helper.Tier < VideoServiceTier.Standard)
            {
                throw new NotSupportedException($"Video service tier {Helper.Tier} does not support Speech to text operations");
            }

            // The caller's reference and value may be stale, so both are replaced by a fresh read
            // taken under the lock; the existence check and the job start then work on current
            // data.
            using (AcquireLock(reference))
            {
                // Reload value after acquiring lock
                reference = _mediaContentRepository.GetMediaContentReference(reference.MediaContentReferenceId);
                value = MediaServiceStorageValue.Parse(reference.MediaStorageValue);
                if (value.GetAudioConversion(language) != null)
                {
                    return null;
                }
                // The job is started on the fresh value, and its AudioConversions are then copied
                // into the reference's current JSON, so the job info is stored before the
                // in-progress entry is written.
                Helper.StartAudioAnalyzerJob(value, new AudioAnalyzerConfigParameters(language));
                _mediaContentRepository.UpdateReference(reference.MediaContentReferenceId, (r) =>
                    {
                        var storageValue =
                            MediaServiceStorageValue.Parse(r.MediaStorageValue);
                        storageValue.AudioConversions = value.AudioConversions;
                        r.MediaStorageValue = storageValue.ToJson();
                    }
                );
                // Progress "0" makes later listings treat this entry as a running job; srclang is
                // left out when no language was given.
                var speechToTextAux = new AuxiliaryContentInfo
                {
                    Key = SpeechToTextAuxKey,
                };
                speechToTextAux.Properties.Add("kind", "speechToText");
                if (!string.IsNullOrEmpty(language))
                {
                    speechToTextAux.Properties.Add("srclang", language);
                }
                speechToTextAux.Properties.Add("message", Properties.Resources.AudioAnalysisInProgress);
                speechToTextAux.Properties.Add("progress", "0");

                _mediaContentRepository.UpdateReference(reference.MediaContentReferenceId, (r) =>
                    {
                        var storageValue =
                            MediaServiceStorageValue.Parse(r.MediaStorageValue);
                        storageValue.SetAuxiliaryContentInfo(speechToTextAux);
                        r.DateModified = DateTime.UtcNow;
                        r.MediaStorageValue = storageValue.ToJson();
                    }
                );
                return speechToTextAux;
            }
        }

        /// <summary>
        /// Resolution order: a name ending in an auxiliary key, then a JSON player-data reference,
        /// then an original-format request with a .json extension, which converts on the fly, and
        /// finally the asset's primary content.
        /// </summary>
        public override MediaContent ReadMediaContent(DbMediaContentReference reference,
            MediaContentRequestParameters parameters)
        {
            var aux = ReadAuxiliaryContent(reference, parameters);
            if (aux != null)
            {
                return aux;
            }
            // Player data has no asset of its own, so its text tracks come from the auxiliary
            // content of the version's original reference.
            if (reference.ContentType == "application/json")
            {
                var result = new AzureMediaPlayerContent(reference, null);
                var original = MediaContentService.GetOriginalMediaContentReference(reference.VersionId);
                if (original?.MediaStorageValue != null)
                {
                    SetTextTracks(result, original, parameters);
                }
                return result;
            }
            var storageValue =
                MediaServiceStorageValue.Parse(reference.MediaStorageValue);
            if (storageValue == null)
            {
                throw new QuasaRoCoreException("Failed to parse MediaServiceStorageValue");
            }
            // A JSON request on the original format is turned into player data by this storage's
            // converter engine and given the original's text tracks.
            if (reference.MediaFormatId == ApplicationInstance.OriginalFormat.Id &&
                string.Equals(parameters.Extension, ".json", StringComparison.InvariantCultureIgnoreCase))
            {
                var engine = MediaServicesConverterEngineCache.Instance.GetConverterEngine(_storageTypeId);
                if (engine == null)
                {
                    throw new QuasaRoConversionException($"Cannot get engine for MediaStorageType id {_storageTypeId}");
                }
                var convertedMediaContent = engine.ConvertVideo(reference, new WebMediaFormat());
                var mediaPlayerContent = convertedMediaContent as AzureMediaPlayerContent;
                SetTextTracks(mediaPlayerContent, reference, parameters);
                return convertedMediaContent;
            }

            return Helper.ReadAssetPrimaryContent(storageValue.AssetName, storageValue.AssetBlobName, reference,
                parameters);
        }

        /// <summary>
        /// Only enabled entries of kind captions, subtitles or descriptions become player tracks;
        /// the kind is matched without regard to case but kept as written. Listing the auxiliary
        /// content here also polls any pending speech-to-text job.
        /// </summary>
        private void SetTextTracks(AzureMediaPlayerContent content, DbMediaContentReference originalReference, MediaContentRequestParameters parameters)
        {
            var textTracks = new List<AzureMediaPlayerTrack>();
            foreach (var aux in ListAuxiliaryContent(originalReference, parameters.Uri))
            {
                if (!aux.IsDisabled())
                {
                    var kind = aux.Properties.Get("kind");
                    switch (kind?.ToLowerInvariant())
                    {
                        case "captions":
                        case "subtitles":
                        case "descriptions":
                            var track = new AzureMediaPlayerTrack
                            {
                                Kind = kind,
                                Label = aux.Properties.Get("label"),
                                Srclang = aux.Properties.Get("srclang"),
                                Src = aux.Url
                            };
                            textTracks.Add(track);
                            break;
                        default:
                            break;
                    }
                }
            }
            content.MediaPlayerData.Tracks = textTracks;
        }

        private MediaContent ReadAuxiliaryContent(DbMediaContentReference reference, MediaContentRequestParameters parameters)
        {
            if (string.IsNullOrEmpty(parameters?.Name))
            {
                return null;
            }
            // The key is everything after the last ".aux." in the name; for example
            // "clip.aux.en.vtt" gives the key "en.vtt".
            var match = Regex.Match(parameters.Name, @"\.aux\.(?<key>.+)$");
            if (!match.Success)
            {
                return null;
            }
            string auxKey = match.Groups["key"].Value;

            DbMediaContentReference originalReference = reference;
            TrimEffect trimEffect = null;
            // Auxiliary data is stored only on the original reference, so a request for another
            // format reads it from the version's original.
            if (reference.MediaFormatId != ApplicationInstance.OriginalFormat.Id)
            {
                originalReference = MediaContentService.GetOriginalMediaContentReference(reference.VersionId);
            }
            var storageValue =
                MediaServiceStorageValue.Parse(originalReference.MediaStorageValue);

            AuxiliaryContent auxContent;
            if (auxKey == SpeechToTextAuxKey)
            {
                var onlySpeechToTextAuxProperties =
                    storageValue.GetAuxiliaryProperties(SpeechToTextAuxKey);
                // Looks up the conversion for the recorded language first, then falls back to one
                // stored with a null language.
                var srclang = onlySpeechToTextAuxProperties?.Get("srclang");
                var audioConversion = storageValue.GetAudioConversion(srclang) ?? storageValue.GetAudioConversion(null);
                if (audioConversion == null)
                {
                    throw new AuxiliaryContentNotFoundException(
                        $"No auxiliary content with key {auxKey} for reference {reference.MediaContentReferenceId} ({originalReference.MediaContentReferenceId}) was found");
                }
                auxContent = Helper.ReadGeneratedTextTrackAsAuxiliaryContent(audioConversion.AssetName);
                if (auxContent == null)
                {
                    throw new AuxiliaryContentNotFoundException(
                        $"No auxiliary content with key {auxKey} for reference {reference.MediaContentReferenceId} ({originalReference.MediaContentReferenceId}) was found");
                }
                // The generated track carries its own key, so it is renamed to the fixed
                // speech-to-text key the caller asked for.
                auxContent.Key = auxKey;
            }
            else
            {
                if (storageValue?.AuxiliaryProperties == null || !storageValue.AuxiliaryProperties.ContainsKey(auxKey))
                {
                    throw new AuxiliaryContentNotFoundException(
                        $"No auxiliary content with key {auxKey} for reference {reference.MediaContentReferenceId} ({originalReference.MediaContentReferenceId}) was found");
                }
                auxContent = Helper.ReadAuxiliaryContent(storageValue, auxKey);
            }

            // Different format needs fetching effects from the media format
            if (reference.MediaFormatId != ApplicationInstance.OriginalFormat.Id)
            {
                // The format's last TrimEffect is taken, since it is the one used to trim this
                // format's video.
                var mediaFormat = MediaFormatService.Find(new QuasaRo.Common.Data.Query.MediaFormatQuery() {Filter = {Format = new MediaFormatBase() {Id = reference.MediaFormatId } } }).FirstOrDefault() as TransformableFormat;
                trimEffect = mediaFormat?.Effects?.OfType<TrimEffect>().LastOrDefault();
            }
            var auxData = auxContent.Data;
            if (auxContent.ContentType == "text/vtt")
            {
                // Only VTT data is re-timed, and only when the trim starts after zero; the bytes
                // are treated as UTF-8 for the edit.
                if (trimEffect != null && trimEffect.Start > 0)
                {
                    var str = Encoding.UTF8.GetString(auxData);
                    str = VttUtil.Trim(str, trimEffect);
                    auxData = Encoding.UTF8.GetBytes(str);
                }
            }
            return new Common.Data.BinaryHttpMediaContent() { ContentType = auxContent.ContentType, ETag = auxContent.ETag, ContentSource = new Common.Data.BufferedMediaContentSource(auxData) };
        }

        /// <summary>
        /// Only original-format references own assets and jobs, so removing any other format's
        /// reference changes nothing on the service.
        /// </summary>
        public override void RemoveMediaContent(DbMediaContentReference reference)
        {
            MediaServiceStorageValue storageValue =
                MediaServiceStorageValue.Parse(reference.MediaStorageValue);

            if (storageValue == null)
            {
                return;
            }
            if (reference.MediaFormatId == ApplicationInstance.OriginalFormat.Id)
            {
                // Video and audio conversions are gathered into one list so that each job is
                // aborted before its output asset is deleted.
                var conversions = new List<AzureMediaServiceConversion>();
                if (storageValue.Conversions != null && storageValue.Conversions.Count > 0)
                {
                    foreach (AzureMediaServiceConversion conversion in storageValue.Conversions)
                    {
                        conversions.Add(conversion);
                    }
                }
                if (storageValue.AudioConversions != null)
                {
                    foreach (AzureMediaServiceConversion conversion in storageValue.AudioConversions)
                    {
                        conversions.Add(conversion);
                    }
                }
                foreach (var conversion in conversions)
                {
                    AbortJob(conversion.JobInfo);
                    DeleteAsset(conversion.AssetName);
                }
                // The auxiliary container and the main asset are deleted after all conversions are
                // cleaned up.
                Helper.DeleteAuxiliaryContainer(storageValue);
                DeleteAsset(storageValue.AssetName);
            }
        }

        /// <summary>
        /// Conversions that never produced an asset have no name, so they are skipped instead of
        /// being sent to the helper.
        /// </summary>
        private void DeleteAsset(string assetName)
        {
            if (string.IsNullOrWhiteSpace(assetName))
            {
                return;
            }
            Helper.DeleteAsset(assetName);
        }

        /// <summary>
        /// Failures are logged and never thrown, so one bad job does not stop the removal of the
        /// remaining assets.
        /// </summary>
        private void AbortJob(JobInfo jobInfo)
        {
            if (jobInfo == null)
            {
                return;
            }
            try
            {
                Microsoft.Azure.Management.Media.Models.Job job = Helper.GetJob(jobInfo);
                if (job == null)
                {
                    Log.Debug($"Job {jobInfo} not found.");
                    return;
                }
                // Jobs that have already finished, failed, been canceled or are canceling are left
                // as they are.
                if (job.State == Microsoft.Azure.Management.Media.Models.JobState.Finished ||
                    job.State == Microsoft.Azure.Management.Media.Models.JobState.Error ||
                    job.State == Microsoft.Azure.Management.Media.Models.JobState.Canceled ||
                    job.State == Microsoft.Azure.Management.Media.Models.JobState.Canceling)
                {
                    Log.Debug($"Job {jobInfo} in state {job.State} already completed. No need to cancel.");
                    return;
                }
                if (job.State == Microsoft.Azure.Management.Media.Models.JobState.Scheduled ||
                    job.State == Microsoft.Azure.Management.Media.Models.JobState.Queued ||
                    job.State == Microsoft.Azure.Management.Media.Models.JobState.Processing)
                {
                    Log.Debug($"Cancelling job {jobInfo} in state {job.State}.");
                }
                else
                {
                    // Any state not listed is still sent a cancel request, with a warning logged.
                    Log.Warn($"State {job.State} not supported for job {jobInfo}. Trying to cancel anyway.");
                }
                Helper.CancelJob(jobInfo);
                Log.Debug($"Job {jobInfo} cancelled.");
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to abort job {jobInfo}", ex);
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

        public override void Init(IServiceFactory serviceFactory)
        {
            // Intentionally left blank
        }

        /// <summary>
        /// A pending tier change is applied once: the config is saved with the new tier and
        /// ChangeToTier cleared, so the next load does not repeat it, and a change-tier operation
        /// is queued before the helper is built.
        /// </summary>
        public void Load(ICorePluginInfo pluginInfo)
        {
            _storageTypeId = pluginInfo.Id;
            var config = QuasaRo.Common.Serialization.JsonConverter.Default.Deserialize<MediaServiceConfiguration>(pluginInfo.Config);
            if (config.ChangeToTier != null && config.Tier != config.ChangeToTier.Value)
            {
                Log.Debug($"Changing tier from {config.Tier} to {config.ChangeToTier.Value}");
                var fromTier = config.Tier;
                var toTier = config.ChangeToTier.Value;
                config.Tier = toTier;
                config.ChangeToTier = null;
                IVObjectFactory.GetInstance<IMediaStorageService>().UpdateSettings(_storageTypeId, config.ToJson());
                ChangeTierQueueDispatcher.EnqueueChangeTierOperation(fromTier, toTier, _storageTypeId);
            }
            Helper = MediaServiceHelperV3.Create(config);
        }

        public override StorageLicenseAgreement GetLicenseAgreement()
        {
            try
            {
                // Usage is compared with the tier's hour limit. For example, 40 of 50 hours gives
                // 0.8 and uploads are allowed at 80%; 45 of 50 gives 0.9, so uploads are blocked
                // with a near-capacity warning; 50 or more blocks with a passed-capacity warning.
                var totalTime = CalculateTotalUsedTime();
                var maxHours = Helper.MaxAvailableHours();
                var ratio = totalTime.TotalHours / maxHours;
                var ratioInt = (int)Math.Round(ratio * 100);
                if (ratio < 0.9)
                {
                    // <90% of reached capacity
                    return new StorageLicenseAgreement() { MessageType = StorageLicenseAgreementMessageType.CanUpload, UploadLicenseMessage = string.Format(AzureMediaServices.Properties.Resources.StorageInfo, ratioInt, _storageTypeId) };
                }
                else if (ratio < 1)
                {
                    // 90%+ < 100 of reached capacity
                    return new StorageLicenseAgreement() { MessageType = StorageLicenseAgreementMessageType.CannotUpload, UploadLicenseMessage = string.Format(AzureMediaServices.Properties.Resources.StorageNearCapacityWarning, ratioInt, _storageTypeId, ContactUrl) };
                }
                else
                {
                    // > 100% of reached capacity
                    return new StorageLicenseAgreement() { MessageType = StorageLicenseAgreementMessageType.CannotUpload, UploadLicenseMessage = string.Format(AzureMediaServices.Properties.Resources.StoragePassedCapacityWarning, _storageTypeId, ContactUrl) };
                }
            }
            catch (Exception e)
            {
                // Any failure, including one while reaching the service, blocks uploads and
                // reports the error message instead of throwing.
                Log.Error("Error connecting to Azure Media Services", e);
                return new StorageLicenseAgreement() { MessageType = StorageLicenseAgreementMessageType.CannotUpload, UploadLicenseMessage = "Error connecting to Azure Media Services: " + e.Message };
            }
        }

        /// <summary>
        /// Reports tier and usage for display; on failure it returns the exception message rather
        /// than throwing.
        /// </summary>
        public override string ToString()
        {
            try
            {
                var totalTime = CalculateTotalUsedTime();
                return $"Tier: {Helper.Tier} Currently used: {totalTime.TotalHours:0.0} of {Helper.MaxAvailableHours()} hours";
            }
            catch (Exception ex)
            {
                Log.Warn("Failed to calculate total used time", ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Adds up the duration metadata, in seconds, of original-format items on this storage and
        /// converts it to hours; for example 5400 and 1800 seconds give 1.5 + 0.5 = 2 hours.
        /// Missing values count as zero, and without a duration definition the total is zero.
        /// </summary>
        internal TimeSpan CalculateTotalUsedTime()
        {
            var formatId = ApplicationInstance.OriginalFormat.Id;
            int? durationDefinitionId = _metadataDefinitionCache.Duration?.MetadataDefinitionId;
            if (durationDefinitionId == null)
            {
                return TimeSpan.FromHours(0);
            }
            return TimeSpan.FromHours(
                _metadataRepository.GetByStorageAndFormat<DbMetadataDecimal>(_storageTypeId, formatId, durationDefinitionId.Value).Select(dm => dm?.DecimalValue == null ? 0 : decimal.ToDouble(dm.DecimalValue.Value) / 3600).Sum());
        }

        public void ValidateAvailableConversionDuration(TimeSpan duration)
        {
            var maxHours = Helper.MaxAvailableHours();
            // Only a total above the limit throws; for example 9.5 used hours plus a 0.5-hour
            // video against a 10-hour limit is allowed.
            if (CalculateTotalUsedTime().TotalHours + duration.TotalHours > maxHours)
            {
                throw new Common.Conversion.ConversionLimitReachedException(string.Format(Properties.Resources.VideoServiceReachedCapacityLimit, _storageTypeId))
                {
                    MoreInformationUrl = ContactUrl,
                };
            }
        }
    }
}
