/*
 * Batch job that has the media item repository recalculate item states, passing the logger,
 * cancellation token and WarnOnUpdates setting, and reports how many rows changed.
 */
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Jobs;

namespace QuasaRo.Core.Service.Jobs
{
    public class UpdateMediaItemStateBatchJob : BatchJob<UpdateMediaItemStateBatchJob.UpdateMediaItemStateBatchJobConfiguration>
    {
        public override string Execute(IBatchJobLogger logger, ICancellationToken cancellationToken)
        {
            logger.UpdateProgress(0, $"Starting job");

            var mediaItemRepository = IVObjectFactory.GetInstance<IMediaItemRepository>();
            var count = mediaItemRepository.RecalculateState(logger, cancellationToken, Configuration.WarnOnUpdates);

            return $"Jobs done. Modified {count} MediaItem rows";
        }

        /// <summary>
        /// Settings read through Configuration in Execute; WarnOnUpdates is only forwarded to
        /// RecalculateState.
        /// </summary>
        public class UpdateMediaItemStateBatchJobConfiguration
        {
            public bool WarnOnUpdates { get; set; }
        }
    }
}
