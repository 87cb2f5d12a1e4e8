/*
 * Serves the database upgrade step of setup and a status endpoint that reports the newest upgrade
 * batch job as JSON. Index builds its model from PerformDatabaseUpgradeStep.
 * UpgradeDatabaseBatchJobStatus reads the newest UpgradeDatabaseBatchJob through a repository that
 * is resolved on first use and then kept for the controller's lifetime.
 */
using System.Web.Mvc;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.UI.Mvc.Areas.Setup.Steps;
using QuasaRo.UI.Mvc.Controllers;
using QuasaRo.UI.Mvc.Filters;

namespace QuasaRo.UI.Mvc.Areas.Setup.Controllers
{
    public class UpgradeDbController : QuasaRo.UI.Mvc.Controllers.ControllerBase
    {
        private IBatchJobRepository _batchJobRepository;
        /// <summary>
        /// Resolved from the container only on first access; later calls reuse the same instance.
        /// </summary>
        private IBatchJobRepository BatchJobRepository => _batchJobRepository ?? (_batchJobRepository = IVObjectFactory.GetInstance<IBatchJobRepository>());

        public ActionResult Index()
        {
            var model = new PerformDatabaseUpgradeStep().CreateModel();
            return View("index", model);
        }

        [ValidateMvcApiAntiForgeryToken]
        public ActionResult UpgradeDatabaseBatchJobStatus()
        {
            var job = BatchJobRepository.GetLatestJob<UpgradeDatabaseBatchJob>();
            if (job == null)
            {
                // No upgrade job has been recorded yet, so there is nothing to report.
                return NoContent();
            }

            // Run time in seconds stays 0 unless both timestamps are set; e.g. started at 10:00:00
            // and last updated at 10:00:02.5 gives 2500 ms / 1000 = 2.5.
            var runTime = 0d;
            if (job.LastUpdated != null)
            {
                if (job.Started != null)
                {
                    runTime = job.LastUpdated.Value
                        .Subtract(job.Started.Value)
                        .TotalMilliseconds / 1000;
                }
            }

            return Json(new
            {
                Id = job.Id,
                Progress = job.Progress,
                Message = job.Message,
                Status = job.Status.ToString(),
                RunTime = runTime
            });
        }
    }
}
