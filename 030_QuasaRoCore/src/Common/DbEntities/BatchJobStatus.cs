using System;

namespace QuasaRo.Core.Common.DbEntities
{
    /// <summary>
    /// The batch job status.  
    /// </summary>
    [Flags]
    public enum BatchJobStatus
    {
        /// <summary>
        /// The not started state.
        /// </summary>
        NotStarted = 0,

        /// <summary>
        /// The running job state.
        /// </summary>
        Running = 1,

        /// <summary>
        /// The failed state.
        /// </summary>
        Failed = 2,

        /// <summary>
        /// The succeeded state.
        /// </summary>
        Succeeded = 4,

        /// <summary>
        /// The partially succeeded state.
        /// </summary>
        PartiallySucceeded = 8,

        // Names the jobs, the runner and the UI of later versions use.
        New = NotStarted,
        Inprogress = Running,
        Processing = Running,
        Error = Failed,
        Done = Succeeded,
        Finished = Succeeded,
        DoneWithWarnings = PartiallySucceeded,

        /// <summary>
        /// Waiting for the batch job runner.
        /// </summary>
        Queued = 16,
        Pending = Queued,
        Aborted = 32,

        /// <summary>
        /// Mask of the states of a job that ran to its end without failing.
        /// </summary>
        Completed = Succeeded | PartiallySucceeded
    }
}
