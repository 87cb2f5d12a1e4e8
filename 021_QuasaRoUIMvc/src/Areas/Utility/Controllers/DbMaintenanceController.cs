/*
 * Shows the stored database schema version and queues a one-off media item state update as a batch
 * job, passing it to the scheduled job engine and then to the BatchJob pages.
 */
using System.Web.Mvc;
using QuasaRo.Abstractions;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.Common.Lib.StructureMap;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
  public class DbMaintenanceViewModel
  {
    public int DatabaseSchemaVersion { get; set; }
  }

  public class DbMaintenanceController : UtilityController
  {
    public ActionResult Index()
    {
      var vm = new DbMaintenanceViewModel { DatabaseSchemaVersion = DbApplicationSettingsHelper.DatabaseSchemaVersion };

      return View(vm);
    }

    public ActionResult UpdateMediaItemState()
    { 
      // WarnOnUpdates is set on the job's configuration. The job is then serialized into a new
      // batch job record and stored through the repository. BatchJobExecutingJob is triggered only
      // after the record is created, and the request then redirects to the BatchJob list.
      var j=new UpdateMediaItemStateBatchJob
      {
        Configuration = new UpdateMediaItemStateBatchJob.UpdateMediaItemStateBatchJobConfiguration{WarnOnUpdates = true}
      };

      var t = j.SerializeToNewDbBatchJob();
      var jr = IVObjectFactory.GetInstance<IBatchJobRepository>();
      jr.Create(t);

      IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob("BatchJobExecutingJob");

      return RedirectToAction("Index", "BatchJob");
    }

  }
}
