/*
 * Carries the jobs recorded for one id, newest start first, to the history view.
 */
using System.Collections.Generic;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
    public class BatchJobHistoryViewModel
    {
        public IList<DbBatchJob> Jobs { get; set; }
        public string Id { get; set; }
    }
}
