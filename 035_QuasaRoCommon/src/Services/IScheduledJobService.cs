using System.Collections.Generic;

namespace QuasaRo.Common.Services
{
    /// <summary>
    /// Defines the work QuasaRo can do in the background on a scheduled basis
    /// </summary>
    public interface IScheduledJobService : IService
    {
        /// <summary>
        /// Returns the jobs executed on a scheduled basis
        /// </summary>
        /// <returns>The jobs executed on a scheduled basis</returns>
        IList<ScheduledJob> GetJobs();
    }
}
