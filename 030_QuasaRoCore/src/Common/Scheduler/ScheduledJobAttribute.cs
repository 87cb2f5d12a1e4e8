/*
 * Class-level attribute marking a scheduled job with an Id; StartPriority defaults to 100 and is
 * flagged obsolete.
 */
using System;

namespace QuasaRo.Core.Common.Scheduler
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ScheduledJobAttribute : Attribute
    {
        private int _startPriority = 100;

        [Obsolete("Not used")]
        public int StartPriority
        {
            get { return _startPriority; }
            set { _startPriority = value; }
        }

        public string Id { get; set; }
    }
}
