/*
 * Handles the queued operation that follows a change of video service tier, and provides the call
 * that enqueues it. EnqueueChangeTierOperation stores the from-tier, to-tier and storage type as
 * an argument and triggers ProcessQueuedOperationsJob. That job calls HandleOperation on each
 * registered dispatcher. HandleOperation marks stored images and/or videos for regeneration
 * depending on which tiers are involved. It clears cached posters when images were marked and
 * triggers RegenerateMediaJob only when something was marked.
 */
using QuasaRo.Core.Lantavan.Play;
using System.Linq;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Serialization;
using QuasaRo.Core.Azure;
using QuasaRo.Core.Conversion;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Service.Jobs;

namespace QuasaRo.Core.AzureMediaServices
{
    public class ChangeTierQueueDispatcher : IQueueDispatcher
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ChangeTierQueueDispatcher));

        /// <summary>
        /// Runs once, the first time this type is initialized, and registers a single instance with
        /// ProcessQueuedOperationsJob.
        /// </summary>
        static ChangeTierQueueDispatcher()
        {
            ProcessQueuedOperationsJob.RegisterQueueDispatcher(new ChangeTierQueueDispatcher());
        }

        /// <summary>
        /// Returns true when the operation is this dispatcher's type and has been handled, and null
        /// for any other operation type, so other dispatchers can take it.
        /// </summary>
        public bool? HandleOperation(DbQueuedOperation queuedOperation, ICancellationToken cancellationToken)
        {
            if (queuedOperation.Operation == QueuedOperations.MediaServiceStorageChangeTier)
            {
                var argument = ChangeTierOperationArgument.Parse(queuedOperation.Argument);
                Log.Debug("Start queued operation " + argument.ToJson());

                // The same tier on both sides means nothing needs regenerating.
                if (argument.FromTier == argument.ToTier)
                {
                    Log.Debug("No change in tier, operation completed");
                    return true;
                }

                var conversionRepository = IVObjectFactory.GetInstance<IMediaConversionRepository>();
                var applicationCache = IVObjectFactory.GetInstance<IApplicationInstanceCache>();
                // Any move to or from Free changes the watermark. Any move to or from Premium
                // changes hardware acceleration. For example, Free to Premium sets both flags,
                // while a move where neither side is Free or Premium sets neither, marks nothing
                // and still returns true.
                var formatChangedWatermark = argument.FromTier == VideoServiceTier.Free || argument.ToTier == VideoServiceTier.Free;
                var hardwareAccelerationChanged = argument.FromTier == VideoServiceTier.Premium || argument.ToTier == VideoServiceTier.Premium;
                var imagesUpdated = 0;
                var videosUpdated = 0;
                if (formatChangedWatermark)
                {
                    Log.Debug("Switching from/to Free tier, need to regenerate thumbnails to remove/add watermark");
                    // Marks content of this storage type in the original format whose content type
                    // starts with "image/".
                    imagesUpdated = conversionRepository.MarkContentInStorageForRegenerate(
                        argument.MediaStorageTypeId,
                        applicationCache.OriginalFormat.Id,
                        "image/");

                    Log.Debug($"Marked {imagesUpdated} images for regeneration");
                }

                if (formatChangedWatermark || hardwareAccelerationChanged)
                {
                    Log.Debug("Switching from/to free/premium tier. Need to regenerate video to update");
                    // The "application/" prefix covers the application/json type that
                    // MediaServiceConverter gives non-thumbnail output.
                    videosUpdated = conversionRepository.MarkContentInStorageForRegenerate(
                        argument.MediaStorageTypeId,
                        applicationCache.OriginalFormat.Id,
                        "application/");

                    Log.Debug($"Marked {videosUpdated} videos for regeneration");
                }

                // Posters are dropped from the local cache only when images were marked, using the
                // "*-t*" pattern as it stands.
                if (imagesUpdated > 0)
                {
                    Log.Debug("Clearing cached posters");
                    LocalContentCache.Instance.RemoveAllMatchingItems("*-t*");
                }

                // For example, 3 images and 0 videos gives 3, which triggers the job. A total of 0
                // skips it.
                if (imagesUpdated + videosUpdated > 0)
                {
                    Log.Debug($"Marked a total of {imagesUpdated + videosUpdated} conversions for regenerate. Triggering regenerate job.");
                    IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob("RegenerateMediaJob");
                }
                else
                {
                    Log.Debug("No items marked for regeneration, skipping triggering regenerate job");
                }

                return true;
            }

            return null; // We don't handle this queued operation type
        }

        /// <summary>
        /// StartId is not set here, so it stays 0. The operation is stored first, and then the
        /// processing job is triggered so it can pick the operation up.
        /// </summary>
        public static void EnqueueChangeTierOperation(VideoServiceTier currentTier, VideoServiceTier newTier, int mediaStorageTypeId)
        {
            var argument = new ChangeTierOperationArgument()
            {
                FromTier = currentTier,
                ToTier = newTier,
                MediaStorageTypeId = mediaStorageTypeId
            };
            IVObjectFactory.GetInstance<IQueuedOperationRepository>().Create(QueuedOperations.MediaServiceStorageChangeTier, argument);
            IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob("ProcessQueuedOperationsJob");
        }
    }

    /// <summary>
    /// Carried as the queued operation's argument. HandleOperation reads it back with Parse, and
    /// ToJson uses the same default converter for logging.
    /// </summary>
    public class ChangeTierOperationArgument
    {
        public VideoServiceTier FromTier { get; set; }
        public VideoServiceTier ToTier { get; set; }
        public int StartId { get; set; }
        public int MediaStorageTypeId { get; set; }

        public string ToJson()
        {
            return JsonConverter.Default.Serialize(this);
        }

        public static ChangeTierOperationArgument Parse(string s)
        {
            return JsonConverter.Default.Deserialize<ChangeTierOperationArgument>(s);
        }
    }
}
