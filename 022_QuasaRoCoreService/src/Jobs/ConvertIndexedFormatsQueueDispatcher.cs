/*
 * Handles queued operations that make sure indexed media formats have been converted.
 * HandleOperation dispatches on the operation type. A targeted operation converts the listed media
 * items in one go. The all-assets operation walks media item ids forward in small slices through
 * ConvertItems and writes the next start id back into the queued operation, so it is handled
 * again. Items that fail are split off into their own delayed queued operations by
 * EnqueueConversion, which also triggers the queue processing job. EnsureAssetConversionArgument
 * is the JSON payload both operations carry.
 */
using System;
using System.IO;
using System.Linq;

using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Lib;

using Newtonsoft.Json;

using JsonConverter = QuasaRo.Common.Serialization.JsonConverter;

namespace QuasaRo.Core.Service.Jobs
{
    public class ConvertIndexedFormatsQueueDispatcher : IQueueDispatcher
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ConvertIndexedFormatsQueueDispatcher));

        /// <summary>
        /// Returns true when the operation is finished, and false when it has more work and its
        /// updated Argument and Started should be kept for another pass. Returns null when the
        /// operation type is not one this dispatcher handles.
        /// </summary>
        public bool? HandleOperation(DbQueuedOperation queuedOperation, ICancellationToken cancellationToken)
        {
            switch (queuedOperation.Operation)
            {
                case QueuedOperations.EnsureAssetConversions:
                    var argument = JsonConverter.Default.Deserialize<EnsureAssetConversionArgument>(queuedOperation.Argument);
                    IVObjectFactory.GetInstance<IInnerMediaContentService>().EnsureIndexedFormatsAreConverted(argument.Assets, cancellationToken);
                    return true;
                case QueuedOperations.EnsureAllAssetConversions:
                    EnsureAssetConversionArgument a = JsonConverter.Default.Deserialize<EnsureAssetConversionArgument>(queuedOperation.Argument);
                    int? lastChangedMediaItemId = ConvertItems(a.StartId, 1, cancellationToken);
                    if (lastChangedMediaItemId == null) //Ended
                    {
                        return true;
                    }

                    // Example: starting at 0, if item 7 is the one converted, ConvertItems returns
                    // 8, and the next pass resumes from 8.
                    a.StartId = lastChangedMediaItemId.Value;
                    queuedOperation.Started = DateTime.UtcNow;
                    queuedOperation.Argument = a.ToJson();
                    return false;
            }
            return null;
        }

        private int? ConvertItems(int startId, int size, ICancellationToken cancellationToken)
        {
            // With size 1, each query covers 15 consecutive ids, but the loop stops after one
            // successful conversion. Example: startId 100 queries ids 100 to 114.
            int queryMinIds = size * 15; //Query in larger chunks but convert in smaller
            IMediaItemRepository mediaItemRepository = IVObjectFactory.GetInstance<IMediaItemRepository>();
            IInnerMediaContentService innerService = IVObjectFactory.GetInstance<IInnerMediaContentService>();

            int? lastMediaItemId = mediaItemRepository.GetMaxId();

            // No media items at all, or a startId beyond the highest id, means the walk is
            // finished.
            if (lastMediaItemId == null || lastMediaItemId.Value < startId)
            {
                Log.Debug("End of items reached.");
                return null; //We are at the end
            }

            int converted = 0;

            cancellationToken.ThrowIfCancellationRequested();

            var query = new Core.DataAccess.Entities.FindDbMediaItemQuery() { MediaItemId = Enumerable.Range(startId, queryMinIds).ToArray() };

            var ids = mediaItemRepository.Find(query);

            Log.Debug($"Querying items {startId}-{startId + queryMinIds}. Got {ids.Count} items");

            if (ids.Count == 0)
            {
                // An empty window is skipped entirely: startId 100 returns 115.
                return startId + queryMinIds;
            }

            foreach (var item in ids)
            {
                cancellationToken.ThrowIfCancellationRequested();
                //Skip deleted entries and non approved entries
                if (item.MediaVersion.Deleted || (item.MediaVersion.State & MediaItemStates.MetadataOrganized) != MediaItemStates.MetadataOrganized)
                    continue;

                // Only items that get past the filter above reach the startId update below.
                // Skipped items therefore move the cursor only when a later item in the same
                // window is processed.
                Log.Debug($"Checking item {item.MediaItemId}");
                int ensureIndexedFormatsAreConvertedResult = 0;
                int[] mediaItemArray = { item.MediaItemId };
                try
                {
                    // A result of 1 counts as a conversion. Any other result, or a missing file
                    // logged by the catch below, lets the loop go on to the next item.
                    ensureIndexedFormatsAreConvertedResult = innerService.EnsureIndexedFormatsAreConverted(mediaItemArray, cancellationToken);
                }
                catch (FileNotFoundException ex)
                {
                    Log.Warn($"File not found for media item {item.MediaItemId}.", ex);
                }
                catch (QueuedOperationPostponedException ex)
                {
                    // Postponed and other failures move the item into its own delayed queued
                    // operation and return the next id. The all-assets walk then resumes just
                    // after the failing item instead of retrying it.
                    Log.Warn($"Failed to ensure conversions for media item {item.MediaItemId}", ex);
                    EnqueueConversion(mediaItemArray, true);
                    return item.MediaItemId + 1;
                }
                catch (Exception ex)
                {
                    Log.Error($"Failed to ensure conversions for media item {item.MediaItemId}", ex);
                    EnqueueConversion(mediaItemArray, true);
                    return item.MediaItemId + 1;
                }
                if (ensureIndexedFormatsAreConvertedResult == 1)
                {
                    converted++;
                    Log.Debug($"Converted some items. {converted} of {size} completed");
                }

                //Ensurance method might be long running, continue on last processed id
                startId = item.MediaItemId + 1;
                if (converted >= size)
                {
                    break;
                }
            }

            Log.Debug($"Convert items {startId}-{startId + size} done");

            // The id after the last item handled, which can lie inside the 15-id window when the
            // loop breaks early.
            return startId;
        }

        /// <summary>
        /// Creates a queued EnsureAssetConversions operation for the given ids, optionally delayed,
        /// then triggers ProcessQueuedOperationsJob so it is picked up without waiting for the
        /// schedule.
        /// </summary>
        public static void EnqueueConversion(int[] mediaItemId, bool delayed = false)
        {
            IQueuedOperationRepository repo = IVObjectFactory.GetInstance<IQueuedOperationRepository>();
            EnsureAssetConversionArgument arg = new EnsureAssetConversionArgument { Assets = mediaItemId };
            repo.Create(QueuedOperations.EnsureAssetConversions, arg, delayed: delayed);
            IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob("ProcessQueuedOperationsJob");
        }

        public static void EnqueueAllAssetConversion()
        {
            IQueuedOperationRepository repo = IVObjectFactory.GetInstance<IQueuedOperationRepository>();
            // StartId is left unset, so the walk starts from id 0.
            EnsureAssetConversionArgument arg = new EnsureAssetConversionArgument();
            repo.Create(QueuedOperations.EnsureAllAssetConversions, arg);
            IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob("ProcessQueuedOperationsJob");
        }
    }

    /// <summary>
    /// Assets is read by the targeted operation and StartId by the all-assets walk; the JSON names
    /// are fixed by the JsonProperty attributes.
    /// </summary>
    public class EnsureAssetConversionArgument
    {
        [JsonProperty("assets")]
        public int[] Assets { get; set; }

        [JsonProperty("startId")]
        public int StartId { get; set; }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

}
