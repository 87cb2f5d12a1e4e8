/*
 * Holds the single job shown as current and the job type names for the batch job overview page.
 */
using System.Collections.Generic;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
    public class BatchJobViewModel
    {
        public DbBatchJob RunningJob { get; set; }
        public IList<string> JobTypes { get; set; }
    }
}
