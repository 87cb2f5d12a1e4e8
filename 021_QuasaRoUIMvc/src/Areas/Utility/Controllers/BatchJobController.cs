/*
 * Serves the batch job utility pages: an overview of one current job with the known job types, a
 * per-id history sorted by newest start, a partial view of the current job for status refreshes,
 * and an action that queues a test job. Every read goes through one lazily resolved repository.
 */
using System.Linq;
using System.Web.Mvc;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.Abstractions;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
    public class BatchJobController : UtilityController
    {
        private IBatchJobRepository _batchJobRepository;
        /// <summary>
        /// Resolved from the container on first access, then reused for the rest of this controller
        /// instance.
        /// </summary>
        private IBatchJobRepository BatchJobRepository => _batchJobRepository ?? (_batchJobRepository = IVObjectFactory.GetInstance<IBatchJobRepository>());
        /// <summary>
        /// Re-queried on every access. A processing job is chosen first, then a queued one. If
        /// neither exists, the most recently updated job of any status is used. The result is null
        /// only when there are no jobs at all.
        /// </summary>
        private DbBatchJob RunningJob => BatchJobRepository.GetJobs(BatchJobStatus.Processing, null).FirstOrDefault()
                                         ?? BatchJobRepository.GetJobs(BatchJobStatus.Queued, null).FirstOrDefault()
                                         ?? BatchJobRepository.GetJobs(BatchJobStatus.Processing, null).FirstOrDefault()
                                         ?? BatchJobRepository.GetJobs(null, null).OrderByDescending(m => m.LastUpdated).FirstOrDefault();
        
        /// <summary>
        /// Output is cached for three seconds, so rapid polling reaches the repository at most once
        /// per window.
        /// </summary>
        [OutputCache(Duration = 3)]
        public ActionResult Index()
        {
            var viewModel = new BatchJobViewModel
            {
                RunningJob = RunningJob,
                JobTypes = BatchJobRepository.GetJobTypes()
            };

            return View(viewModel);
        }

        public ActionResult History(string id)
        {
            var viewModel = new BatchJobHistoryViewModel
            {
                Id = id,
                Jobs = BatchJobRepository.GetJobs(null, id).OrderByDescending(m => m.Started).ToList()
            };

            return View(viewModel);
        }

        public ActionResult QueueTestJob()
        {
            var job = new TestBatchJob().SerializeToNewDbBatchJob();
            var data = IVObjectFactory.GetInstance<IBatchJobRepository>();
            data.Create(job);

            // Queuing alone does not run the job, so the engine is asked to trigger the job that
            // executes batch jobs.
            IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob("BatchJobExecutingJob");
            return RedirectToAction("Index", "BatchJob");
        }

        [OutputCache(Duration = 3)]
        public ActionResult JobStatus()
        {
            return PartialView("DisplayTemplates/DbBatchJob", RunningJob);
        }
    }
}
