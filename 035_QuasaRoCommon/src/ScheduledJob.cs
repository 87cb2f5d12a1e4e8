using System;

namespace QuasaRo.Common
{
    /// <summary>
    /// A job run in the background on a schedule: every Interval seconds, or on the Cron
    /// expression when one is given.
    /// </summary>
    [Serializable]
    public class ScheduledJob
    {
        public int ScheduledJobId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Assembly-qualified name of the job class.
        /// </summary>
        public string Type { get; set; }

        public int? Interval { get; set; }

        public string Cron { get; set; }

        public DateTime? LastRun { get; set; }
    }
}
