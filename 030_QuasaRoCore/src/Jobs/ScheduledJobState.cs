namespace QuasaRo.Core.Jobs
{
    /// <summary>
    /// Ambient state of the scheduled job running on the current call context, read through
    /// Context&lt;ScheduledJobState&gt;.
    /// </summary>
    public class ScheduledJobState
    {
        public ScheduledJobState(string jobId)
        {
            JobId = jobId;
        }

        public string JobId { get; }
    }
}
