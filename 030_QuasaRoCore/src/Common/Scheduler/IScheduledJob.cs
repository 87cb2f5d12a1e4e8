using System;

namespace QuasaRo.Core.Common.Scheduler
{
    /// <summary>
    /// An <see cref="ICorePlugin"/> that can run a job
    /// </summary>
    [Obsolete("Use IScheduledJob2 instead. Will be removed in Version 6.")]
    public interface IScheduledJob : ICorePlugin
    {
        /// <summary>
        /// Start the job.
        /// </summary>
        void Start();

        /// <summary>
        /// Signal the job to stop.
        /// </summary>
        void Stop();
    }
}
