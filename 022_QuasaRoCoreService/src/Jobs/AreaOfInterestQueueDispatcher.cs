/*
 * Computes and stores an area-of-interest metadata value for media versions by passing the URL of
 * a 400-wide rendition to a cognitive service, then queues search re-indexing for items whose
 * current version received a value. Two queued operations share one argument type.
 * EnsureAreaOfInterest handles a given list of version ids in one run. EnsureAllAreaOfInterest
 * walks the version table one version per run, writing the next start id back into the operation
 * and returning false. Both paths go through EnsureAreaOfInterestInner, which skips versions that
 * already have a value, are unanalyzed or deleted, or fail the image checks. Non-cancellation
 * failures surface as one-minute postponements.
 */
using QuasaRo.Core.Common.Data;
using JsonConverter = QuasaRo.Common.Serialization.JsonConverter;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Data;
using QuasaRo.Common.Serialization;
using QuasaRo.Core.CognitiveService.Azure;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Exceptions;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Util;
using QuasaRo.Vidispine.Common;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Collections.Generic;

namespace QuasaRo.Core.Service.Jobs
{
    public class AreaOfInterestQueueDispatcher : IQueueDispatcher
    {
        /// <summary>
        /// This must be incremented after the job has been updated
        /// </summary>
        public const int CurrentVersion = 2;

        /// <summary>
        /// Minimum width and height in pixels; an image 400x49 is rejected because its height is
        /// under 50.
        /// </summary>
        private const int MinPixelDimension = 50;

        /// <summary>
        /// Resolved per instance at construction; its Id keys both the existence check and the
        /// saved metadata.
        /// </summary>
        private readonly MetadataDefinition _areaOfInterestMetadataDefinition =
            IVObjectFactory.GetInstance<IMetadataDefinitionCache>().AreaOfInterest.ToMetadataDefinition();

        private static MediaFormatBase _formatWidth400;

        /// <summary>
        /// Resolved once and shared by all instances through the static field; its Id selects the
        /// rendition sent to the service.
        /// </summary>
        internal static MediaFormatBase FormatWidth400
        {
            get
            {
                if (_formatWidth400 != null)
                {
                    return _formatWidth400;
                }

                _formatWidth400 = IVObjectFactory.GetInstance<IMediaFormatService>().GetIndexedFormat(IndexFormat.W400);
                return _formatWidth400;
            }
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(AreaOfInterestQueueDispatcher));
        private static readonly string[] SupportedImageFormats =
        {
            "image/gif",
            "image/jpeg",
            "image/jpg",
            "image/png",
            "image/bmp"
        };

        public bool? HandleOperation(DbQueuedOperation queuedOperation, ICancellationToken cancellationToken)
        {
            // Deserialized before the operation type is checked, so the argument is parsed even
            // for operations this dispatcher answers with null.
            var arg = JsonConverter.Default.Deserialize<EnsureAreaOfInterestArgument>(queuedOperation.Argument);
            switch (queuedOperation.Operation)
            {
                case QueuedOperations.EnsureAreaOfInterest:
                    Log.Debug("EnsureAreaOfInterest");

                    int count = EnsureAreaOfInterest(arg.Versions, cancellationToken);
                    Log.Debug($"Ensured Aoi for {arg.Versions.Count} versions. Calculated Aoi for {count} versions.");

                    return true;
                case QueuedOperations.EnsureAllAreaOfInterest:
                    Log.Debug("EnsureAllAreaOfInterest");

                    // Handles a single version per call; null means the walk has passed the
                    // highest version id.
                    var nextVersionId = EnsureAreaOfInterestAndGetNextAsset(arg.StartVersionId, cancellationToken);
                    if (!nextVersionId.HasValue)
                    {
                        return true;
                    }

                    // Update argument with next start id
                    arg.StartVersionId = nextVersionId.Value;
                    // Block dequeuing until the next scheduled job
                    queuedOperation.Started = DateTime.UtcNow;
                    // Update argument
                    queuedOperation.Argument = JsonConverter.Default.Serialize(arg);
                    // Returning false, with the argument and Started time changed above, keeps the
                    // operation for a later run from the new start id instead of completing it.
                    return false;
                default:
                    return null;
            }
        }

        public static void EnqueueAreaOfInterest(IList<int> versionIds)
        {
            var queuedOperationRepository = IVObjectFactory.GetInstance<IQueuedOperationRepository>();
            var arg = new EnsureAreaOfInterestArgument
            {
                Versions = versionIds
            };
            queuedOperationRepository.Create(QueuedOperations.EnsureAreaOfInterest, arg);
            IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob("ProcessQueuedOperationsJob");
        }

        public static void EnqueueAllAreaOfInterest()
        {
            var queuedOperationRepository = IVObjectFactory.GetInstance<IQueuedOperationRepository>();
            // StartVersionId keeps its default of 0, so the walk begins at the lowest id.
            var arg = new EnsureAreaOfInterestArgument();
            queuedOperationRepository.Create(QueuedOperations.EnsureAllAreaOfInterest, arg);
            IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob("ProcessQueuedOperationsJob");
        }

        private int EnsureAreaOfInterest(IList<int> versions, ICancellationToken cancellationToken)
        {
            try
            {
                return EnsureAreaOfInterestInner(versions, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any failure except cancellation, including errors the inner loop rethrows,
                // becomes a postponement of one minute.
                throw new QueuedOperationPostponedException("Cannot retrieve Area Of Interest right now", TimeSpan.FromMinutes(1), ex);
            }
        }

        private int? EnsureAreaOfInterestAndGetNextAsset(int startVersionId, ICancellationToken cancellationToken)
        {
            // Window size; only the first version found in the window is processed per run.
            const int limit = 5;

            var versionRepository = IVObjectFactory.GetInstance<IMediaVersionRepository>();
            var lastVersionId = versionRepository.GetMaxId();
            // An empty table (no max id) or a start past the max ends the walk; max 120 with start
            // 121 returns null.
            if (!lastVersionId.HasValue || lastVersionId.Value < startVersionId)
            {
                Log.Debug($"End of items reached.");
                return null;
            }

            cancellationToken.ThrowIfCancellationRequested();

            var versions = versionRepository.List(startVersionId, limit);
            Log.Debug($"Querying versions {startVersionId}-{startVersionId + limit - 1}. Got {versions.Count} items");
            if (!versions.Any())
            {
                // An empty window skips ahead by the window size; start 100 with nothing in
                // 100–104 returns 105.
                return startVersionId + limit;
            }

            try
            {
                var versionId = versions.First().Id;
                var stored = EnsureAreaOfInterestInner(new[] {versionId}, cancellationToken);
                Log.Debug($"Ensured AreaOfInterest for version {versionId}. {(stored > 0 ? "AreaOfInterest stored" : "")}");
                // The next run starts just after the processed version, whether or not a value was
                // stored; processing 103 returns 104.
                return versionId + 1;
            }
            catch (OperationCanceledException ex)
            {
                Log.Info($"Job was cancelled.", ex);
                throw;
            }
            catch (Exception ex)
            {
                Log.Warn($"Something went wrong during collection of AreaOfInterest. Retires in a minute...", ex);
                throw new QueuedOperationPostponedException("Cannot retrieve Area Of Interest right now", TimeSpan.FromMinutes(1), ex);
            }
        }

        private int EnsureAreaOfInterestInner(IList<int> versions, ICancellationToken cancellationToken)
        {
            var versionRepository = IVObjectFactory.GetInstance<IMediaVersionRepository>();
            var mediaContentService = IVObjectFactory.GetInstance<IMediaContentService>();
            var metadataRepository = IVObjectFactory.GetInstance<IMetadataRepository>();

            // Maps version id to media item id only for versions that got a stored value; its
            // count is the return value.
            var versionsMediaIdDictionary = new Dictionary<int, int>();

            foreach (var versionId in versions)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A non-empty string value means the area is already computed, so the version is
                // skipped and not counted.
                var existingData = metadataRepository.Get(versionId, _areaOfInterestMetadataDefinition.Id);
                if (existingData != null && !string.IsNullOrEmpty(existingData.Value as string))
                {
                    continue;
                }

                try
                {
                    Log.Debug($"Working with versionId {versionId}");

                    var mediaVersion = versionRepository.Get(versionId, true);
                    // Requires every AnalyzedAndStored bit; a version missing any is skipped
                    // without logging. A null version falls through to the deleted check below.
                    if (mediaVersion != null && (mediaVersion.State & MediaItemStates.AnalyzedAndStored) != MediaItemStates.AnalyzedAndStored)
                    {
                        continue;
                    }

                    if (mediaVersion == null || mediaVersion.Deleted || mediaVersion.MediaItem.Deleted)
                    {
                        Log.Debug($"Media version id {versionId} is deleted. Ignoring");
                        continue;
                    }

                    // Gets or creates the reference for the 400-wide format; the null is cast to
                    // pick the overload taking CorePublishInfo.
                    var mcr = mediaContentService.GetOrCreateMediaVersionContentReference(versionId, FormatWidth400.Id, (CorePublishInfo)null);
                    if (mcr.Deleted || mcr.MediaVersion?.Deleted == true)
                    {
                        continue;
                    }

                    // The as cast turns non-Image media into null, which the check rejects as not
                    // an image.
                    if (!VerifyAreaOfInterestApiRequirements(mcr.Media as Image))
                    {
                        Log.Info($"Content {mcr.MediaContentReferenceId} does not meet API requirements, skipping item.");
                        continue;
                    }

                    ExternalMediaContent media;
                    try
                    {
                        // Meta content is requested; a result that is not ExternalMediaContent
                        // becomes null through the as cast and is skipped below.
                        media = mediaContentService.GetMediaContent(mcr,
                                new MediaContentRequestParameters(MediaContentRequestFormat.Meta,
                                    0, 0, false, 60)) as
                            ExternalMediaContent;
                    }
                    catch (ContentNotFoundException ex)
                    {
                        // Media content reference is okay, but content doesn't exist.
                        Log.Warn($"Content {mcr.MediaContentReferenceId} was not found. Skipping item", ex);
                        continue;
                    }

                    if (media == null)
                    {
                        Log.Warn($"Failed to retrieve ExternalMediaContent for calculating Aoi for version {versionId}");
                        continue;
                    }

                    Log.Debug($"Retrieved Uri with Sas token for version {versionId}");

                    // The service result is serialized to JSON as the metadata value and saved for
                    // this version on its own.
                    var areaOfInterest = QuasaRo.Core.CognitiveService.Azure.CognitiveService.RetrieveAreaOfInterest(media.RedirectUrl);
                    var metadata = Metadata.CreateInstance(_areaOfInterestMetadataDefinition);
                    metadata.Value = JsonConvert.SerializeObject(areaOfInterest);
                    var dbMetadata = DbMetadata.CreateMetadataInstance(metadata);
                    dbMetadata.VersionId = versionId;
                    var metadataList = new List<DbMetadata> {dbMetadata};
                    metadataRepository.SaveMetadata(metadataList);
                    // Recorded only after a successful save, so failed or skipped versions never
                    // reach re-indexing or the count.
                    versionsMediaIdDictionary.Add(versionId, mediaVersion.MediaItemId);
                }
                catch (CognitiveServicesApiException ex)
                {
                    // Per-image codes are logged and the loop moves on; InvalidImageUrl,
                    // BadArgument and Timeout abort the whole batch. Codes not listed leave the
                    // switch and the loop continues without logging.
                    switch (ex.Code)
                    {
                        case "InvalidImageSize":
                        case "InvalidImageFormat":
                        case "FailedToProcess":
                        case "InternalServerError":
                            Log.Warn($"Problem with API call for asset {versionId}, [{ex.Code} - {ex.Message}]", ex);
                            break;
                        case "InvalidImageUrl":
                        case "BadArgument":
                        case "Timeout":
                            // If this happens we have a completely failed event and will need to stop.
                            throw;
                    }
                }
                catch (QuasaRoCoreException ex)
                {
                    // Core, Vidispine and conversion exceptions skip only this version.
                    Log.Warn($"Core problem with asset {versionId}. Continuing...", ex);
                }
                catch (VidispineApiException ex)
                {
                    Log.Warn($"Vidispine problem for asset {versionId}. Continuing...", ex);
                }
                catch (TemporaryConversionException ex)
                {
                    Log.Debug($"Conversion is not completed yet for version {versionId}", ex);
                }
                catch (Exception ex)
                {
                    // Any other exception is logged and rethrown, aborting the remaining versions;
                    // both callers turn it into a postponement.
                    Log.Error($"Error, asset {versionId}.", ex);
                    throw;
                }
            }

            // Re-index all the media item which can benefit from the searchable text (only on latest media item version)
            var mediaItemRepository = IVObjectFactory.GetInstance<IMediaItemRepository>();
            // Caches the current version per media item, so several versions of one item look it
            // up once.
            var currentVersions = new Dictionary<int, int?>(); // Cached current item ids
            var currentVersionLastProcessed = new List<int>();
            foreach (var versionId in versionsMediaIdDictionary.Keys)
            {
                var mediaId = versionsMediaIdDictionary[versionId];
                int? currentVersionId;
                if (!currentVersions.ContainsKey(mediaId))
                {
                    currentVersionId = mediaItemRepository.GetMediaItem(mediaId).CurrentVersionId;
                    currentVersions.Add(mediaId, currentVersionId);
                }
                else
                {
                    currentVersionId = currentVersions[mediaId];
                }

                // Only an item whose current version was just processed is re-indexed; if versions
                // 10 and 11 of item 5 were processed and 11 is current, item 5 is queued once.
                if (versionId == currentVersionId)
                {
                    currentVersionLastProcessed.Add(mediaId);
                }
            }

            // Queue index request is done each time because the Event can be different.
            var searchService = IVObjectFactory.GetInstance<ISearchService>();
            // Called on every run, even when the list is empty.
            searchService.QueueIndexAssets(currentVersionLastProcessed, 10);

            // Counts versions that received a stored value, not versions examined.
            return versionsMediaIdDictionary.Count;
        }

        /// <summary>
        /// Checks run in order: null, an exact match against the listed content types, then both
        /// dimensions at least MinPixelDimension.
        /// </summary>
        private static bool VerifyAreaOfInterestApiRequirements(WebMedia image)
        {
            if (image == null)
            {
                Log.Info($"Not an image");
                return false;
            }

            if (!SupportedImageFormats.Contains(image.ContentType))
            {
                Log.Info($"{image.ContentType} is not a supported format");
                return false;
            }

            if (image.Width < MinPixelDimension || image.Height < MinPixelDimension)
            {
                Log.Info($"Image is too small ({image.Width}x{image.Height})");
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Shared argument for both operations: Versions feeds the list operation and StartVersionId
    /// the table walk, under the JSON names given.
    /// </summary>
    public class EnsureAreaOfInterestArgument
    {
        [JsonProperty("versions")]
        public IList<int> Versions { get; set; }
        [JsonProperty("startVersionId")]
        public int StartVersionId { get; set; }
    }
}
