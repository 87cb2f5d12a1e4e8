/*
 * Handles the queued operation that changes a storage's video service tier: when a tier moves to
 * or from Free or Premium, stored conversions are marked for regeneration and the regenerate job
 * is triggered. EnqueueChangeTierOperation stores a ChangeTierOperationArgument through the queued
 * operation repository and triggers ProcessQueuedOperationsJob. The static constructor registers
 * an instance of the dispatcher with that job. HandleOperation returns true once it has processed
 * its own operation type and null for any other operation.
 */
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Serialization;
using QuasaRo.Core.Azure;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Service.Jobs;

namespace QuasaRo.Core.Lantavan.Play
{
	public class ChangeTierQueueDispatcher : IQueueDispatcher
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(ChangeTierQueueDispatcher));

		/// <summary>
		/// A static constructor runs only when the type is first used, so registration happens only
		/// after some code touches this class.
		/// </summary>
		static ChangeTierQueueDispatcher()
		{
			ProcessQueuedOperationsJob.RegisterQueueDispatcher(new ChangeTierQueueDispatcher());
		}

		public bool? HandleOperation(DbQueuedOperation queuedOperation, ICancellationToken cancellationToken)
		{
			if (queuedOperation.Operation == QueuedOperations.ChangeVideoServiceTier)
			{
				var argument = ChangeTierOperationArgument.Parse(queuedOperation.Argument);
				Log.Debug("Start queued operation " + argument.ToJson());
				// Equal tiers leave nothing to regenerate, but returning true still completes the
				// queued operation.
				if (argument.FromTier == argument.ToTier)
				{
					Log.Debug("No change in tier, operation completed");
					return true;
				}

				var mediaConversionRepo = IVObjectFactory.GetInstance<IMediaConversionRepository>();
				var appCache = IVObjectFactory.GetInstance<IApplicationInstanceCache>();


				// Free to Premium sets both flags, so images and videos are both marked. A change
				// between two tiers that are neither Free nor Premium marks nothing and triggers
				// no job.
				bool switchingFreeTier = argument.FromTier == VideoServiceTier.Free || argument.ToTier == VideoServiceTier.Free;
				bool switchingPremiumTier = argument.FromTier == VideoServiceTier.Premium || argument.ToTier == VideoServiceTier.Premium;

				int thumbnailCount = 0;
				int videoCount = 0;
				if (switchingFreeTier)
				{
					Log.Debug("Switching from/to Free tier, need to regenerate thumbnails to remove/add watermark");
					// The returned count drives the poster clearing and the job trigger below.
					thumbnailCount = mediaConversionRepo.MarkContentInStorageForRegenerate(argument.MediaStorageTypeId, appCache.OriginalFormat.Id, "image/");
					Log.Debug($"Marked {thumbnailCount} images for regeneration");
				}

				if (switchingFreeTier || switchingPremiumTier)
				{
					Log.Debug("Switching from/to free/premium tier. Need to regenerate video to update");
					videoCount = mediaConversionRepo.MarkContentInStorageForRegenerate(argument.MediaStorageTypeId, appCache.OriginalFormat.Id, "application/");
					Log.Debug($"Marked {videoCount} videos for regeneration");
				}

				if (thumbnailCount > 0)
				{
					Log.Debug("Clearing cached posters");
					// Posters are cleared only when thumbnails were marked. The pattern matches
					// the ids ConvertThumbnail builds with "-t", such as "-tumb" or "-tt25".
					LocalContentCache.Instance.RemoveAllMatchingItems("*-t*");
				}

				// The regenerate job is triggered only when at least one conversion was marked.
				if (thumbnailCount + videoCount > 0)
				{
					Log.Debug($"Marked a total of {thumbnailCount + videoCount} conversions for regenerate. Triggering regenerate job.");
					IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob("RegenerateMediaJob");
				}
				else
				{
					Log.Debug("No items marked for regeneration, skipping triggering regenerate job");
				}

				return true;
			}

			return null;
		}

		public static void EnqueueChangeTierOperation(VideoServiceTier currentTier, VideoServiceTier newTier, int mediaStorageTypeId)
		{
			// StartId is left at its default of 0.
			var arg = new ChangeTierOperationArgument
			{
				FromTier = currentTier,
				ToTier = newTier,
				MediaStorageTypeId = mediaStorageTypeId
			};

			IVObjectFactory.GetInstance<IQueuedOperationRepository>().Create(QueuedOperations.ChangeVideoServiceTier, arg);
			IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob("ProcessQueuedOperationsJob");
		}
	}

	/// <summary>
	/// JSON payload of the queued operation. It is written by EnqueueChangeTierOperation and read
	/// back in HandleOperation.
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
