/*
 * Drives a multi-step page that queues a job duplicating content in a chosen vault up to a target
 * asset count. A posted State carries the step. Form validates the vault and target, Confirm
 * queues the job, and JobIsRunning shows progress, which the page can poll as JSON through
 * GetRunningJob. While any duplicate-content job is processing or queued, every request shows that
 * job instead of the form.
 */
using System.Linq;
using System.Web.Mvc;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.UI.Mvc.Util;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
    public class GenerateContentController : UtilityController
    {
        private IBatchJobRepository _batchJobRepository;
        private IBatchJobRepository BatchJobRepository => _batchJobRepository ?? (_batchJobRepository = IVObjectFactory.GetInstance<IBatchJobRepository>());
        /// <summary>
        /// Only duplicate-content jobs count here, and a processing one wins over a queued one.
        /// </summary>
        private DbBatchJob RunningJob => BatchJobRepository.GetJobs<DuplicateContentInVaultBatchJob>(BatchJobStatus.Processing).FirstOrDefault()
                                         ?? BatchJobRepository.GetJobs<DuplicateContentInVaultBatchJob>(BatchJobStatus.Queued).FirstOrDefault();

        public ActionResult DuplicateContent()
        {
            // This is a plain method call, so the post-only and anti-forgery attributes on the
            // overload do not apply to this GET.
            return DuplicateContent(new DuplicateContentViewModel());
        }

        [HttpPost]
        public ActionResult GetRunningJob()
        {
            // If no duplicate job is processing or queued, the fields come back as null.
            var job = RunningJob;
            return Json(new
            {
                Status = job?.Status,
                Message = job == null ? null : TranslateUtil.ExpandMarkdown(job.Message),
                Progress = job?.Progress
            });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult DuplicateContent(DuplicateContentViewModel model)
        {
            // The five completed runs with the latest start times are loaded on every branch so
            // they can be displayed.
            model.JobHistory = BatchJobRepository.GetJobs<DuplicateContentInVaultBatchJob>(BatchJobStatus.Completed).OrderByDescending(m => m.Started).Take(5).ToList();
            if (RunningJob != null)
            {
                model.RunningJob = RunningJob;
                model.State = DuplicateContentViewState.JobIsRunning;
                return View(model);
            }

            // The page thought a job was running but none is now, so it restarts with a fresh
            // request instead of reusing the stale state.
            if (model.State == DuplicateContentViewState.JobIsRunning)
            {
                return RedirectToAction("DuplicateContent");
            }
            
            // Invalid input, such as a target below 1, skips both steps and re-renders the current
            // step with its errors.
            if (model.State != DuplicateContentViewState.None && ModelState.IsValid)
            {
                switch (model.State)
                {
                    case DuplicateContentViewState.Form:
                        model.SelectedVault = VaultService.Find(new VaultQuery { Filter = { Id = model.SelectedVaultId } }).Single();
                        model.VaultStatistics = VaultService.FindStatistics(new VaultStatisticsQuery { Filter = { Id = model.SelectedVaultId } } ).Single();

                        // The target must be above the current count. With 40 items, a target of
                        // 40 is rejected and 41 moves on to confirmation.
                        if (model.TargetCountInSelectedVault <= model.VaultStatistics.NoOfItems)
                        {
                            ModelState.AddModelError("TargetCountInSelectedVault", $"Cannot specify a number less than the current number of assets in the selected vault ({model.VaultStatistics.NoOfItems}).");
                        }
                        else
                        {
                            model.State = DuplicateContentViewState.Confirm;
                            return View("DuplicateContent", model);
                        }
                        break;
                    case DuplicateContentViewState.Confirm:
                        // Uses the vault and target posted with the confirmation, without checking
                        // them against the vault statistics again.
                        var job = new DuplicateContentInVaultBatchJob()
                        {
                            Configuration = new DuplicateContentInVaultBatchJobConfiguration
                            {
                                VaultId = model.SelectedVaultId,
                                TargetNumberOfAssets = model.TargetCountInSelectedVault
                            }
                        }.SerializeToNewDbBatchJob();
                        BatchJobRepository.Create(job);
                        // The redirect then finds the queued job and shows the running-job view.
                        IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob("BatchJobExecutingJob");
                        return RedirectToAction("DuplicateContent");
                }
            }

            // A request that arrives with state None starts at the form step.
            if (model.State == DuplicateContentViewState.None)
            {
                model.State = DuplicateContentViewState.Form;
            }

            model.Vaults = VaultService.Find(new VaultQuery());

            return View(model);
        }
    }
}
