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
        PartiallySucceeded = 8
    }
}
