/*
 * Filter and paging model for the job list, bound from the request by the Jobs action. Defaults
 * are state STARTED, 20 jobs per page and page 0. The action turns these into the job query and
 * stores the returned list in JobList.
 */
using System.Collections.Generic;
using QuasaRo.Vidispine.Common.Data;

namespace QuasaRo.UI.Mvc.Models.Vidispine
{
    public class JobsModel : ApplicationModel
    {
        /// <summary>
        /// Fixed state names for views to offer. Nothing in the controller reads these lists.
        /// </summary>
        public List<string> PendingStates = new List<string>
                                            {
                                                "READY",
                                                "STARTED",
                                                "WAITING"
                                            };

        public List<string> AvailableStates = new List<string>
                                            {
                                                "READY",
                                                "STARTED",
                                                "FINISHED",
                                                "FINISHED_WARNING",
                                                "FAILED_TOTAL",
                                                "WAITING",
                                                "ABORTED_PENDING",
                                                "ABORTED"
                                            };

        /// <summary>
        /// Sent upper-cased as the state filter. Setting it empty drops the filter entirely.
        /// </summary>
        private string _state = "STARTED";
        public string State
        {
            get { return _state; }
            set { _state = value; }
        }

        public JobListDocument JobList;
        private int _pageSize = 20;

        public int PageSize
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }

        /// <summary>
        /// Zero-based page number: the first job requested is PageNo × PageSize + 1.
        /// </summary>
        public int PageNo { get; set; }

        public JobsModel()
        {
            this.PageNo = 0;
        }
    }
}
