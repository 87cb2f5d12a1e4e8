using System.Collections.Generic;
using QuasaRo.Common;
using Owin;

namespace QuasaRo.Abstractions
{
    /// <summary>
    /// Represents the engine that runs jobs on a specfic interval
    /// </summary>
    public interface IScheduledJobEngine
    {
        /// <summary>
        /// Starts up the engine
        /// </summary>
        /// <param name="app"></param>
        void StartUp(IAppBuilder app);

        /// <summary>
        /// Shuts down the engine
        /// </summary>
        void ShutDown();

        /// <summary>
        /// Registers a list of jobs to run
        /// </summary>
        void SetJobs(IList<ScheduledJob> jobs);

        /// <summary>
        /// Triggers a job to run by its id
        /// </summary>
        /// <param name="jobId"></param>
        void TriggerJob(string jobId);

        /// <summary>
        /// Replaces a job already registered with the same identity, or adds it if none exists.
        /// </summary>
        void AddOrUpdateJob(ScheduledJob dbUpgradeJob);
        /// <summary>
        /// Removal is keyed by the job's type, not by the id used in TriggerJob.
        /// </summary>
        void RemoveJob(System.Type jobType);
    }
}
