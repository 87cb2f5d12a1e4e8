using IVCancellationToken = QuasaRo.Abstractions.ICancellationToken;
using System;

namespace QuasaRo.Core.Common.Scheduler
{
    /// <summary>
    /// A disposable job that can be run
    /// </summary>
    public interface IScheduledJob2 : IDisposable
    {
        /// <summary>
        /// Run the job.  This call does not need to return until the job has been completed
        /// </summary>
        void Run(IVCancellationToken cancellationToken);
    }
}
