/*
 * Model for the job detail page, with its tasks sorted by step.
 */
using QuasaRo.Vidispine.Common.Data;

namespace QuasaRo.UI.Mvc.Models.Vidispine
{
    public class JobModel : ApplicationModel
    {
        public JobDocument Job { get; set; }
    }
}
