/*
 * Job record read from the API: its id, owner, start time, status, type, priority, key-value data,
 * log and current step. JobState turns the raw Status string into a JobState value by looking it
 * up in three fixed lists of status strings.
 */
using QuasaRo.Common;
using QuasaRo.Common.Lib.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace QuasaRo.Vidispine.Common.Data
{
    [DataContract]
    public class JobDocument : DocumentBase
    {
        #region Status Values
        private readonly string[] _successStates = {"FINISHED" };
        /// <summary>
        /// FINISHED_WARNING is listed as a failure, so a job that finished with warnings reports
        /// Failed, not Success.
        /// </summary>
        private readonly string[] _failureStates = { "FAILED_TOTAL", "ABORTED", "FINISHED_WARNING" };
        private readonly string[] _pendingStates = { "READY", "STARTED", "WAITING", "ABORT_PENDING", "VIDINET_JOB" };
        #endregion

        [DataMember(Name = "jobId")]
        public string JobId;
        [DataMember(Name = "user")]
        public string User;
        [DataMember(Name = "started")]
        public DateTime Started;
        [DataMember(Name = "status")]
        public string Status;
        [DataMember(Name = "type")]
        public string Type;
        [DataMember(Name = "priority")]
        public string Priority;
        [DataMember(Name = "data", IsRequired = false)]
        public List<KeyValuePair> Data;
        [DataMember(Name = "log", IsRequired = false)]
        public JobLog Log;
        [DataMember(Name = "currentStep", IsRequired = false)]
        public CurrentStep CurrentStep { get; set; }

        /// <summary>
        /// The lists are checked in the order failure, pending, success, and every comparison is
        /// case-sensitive. For example, "ABORT_PENDING" gives Pending and a null or empty Status
        /// gives Unknown. A value in no list, such as "QUEUED", throws QuasaRoException rather than
        /// mapping to Unknown.
        /// </summary>
        public JobState JobState
        {
            get
            {
                if (_failureStates.Contains(Status)) return JobState.Failed;
                if (_pendingStates.Contains(Status)) return JobState.Pending;
                if (_successStates.Contains(Status)) return JobState.Success;
                if (string.IsNullOrEmpty(Status)) return JobState.Unknown;
                throw new QuasaRoException("Unknown state " + Status);
            }
        }
    }
}
