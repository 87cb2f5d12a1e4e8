using System.Web.Mvc;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.UI.Mvc.Areas.Setup.Models;
using QuasaRo.UI.Mvc.Areas.Utility.Controllers;

namespace QuasaRo.UI.Mvc.Areas.Setup.Steps
{
    /// <summary>
    /// Creates or upgrades the database schema: starts the upgrade batch job, whose progress the
    /// page follows through UpgradeDb/UpgradeDatabaseBatchJobStatus.
    /// </summary>
    public class PerformDatabaseUpgradeStep : SetupStep
    {
        public PerformDatabaseUpgradeStep()
        {
            this.IsReConfigurable = false;
        }

        public override bool IsNeeded()
        {
            return DatabaseSchemeUpdater.IsUpdateNeeded(true);
        }

        /// <summary>
        /// The model carries the latest upgrade job, so the page shows a running upgrade.
        /// </summary>
        public override SetupModel CreateModel()
        {
            var model = base.CreateModel();
            // An empty database has no batch job table yet (TriggerDatabaseUpdate makes it the same way).
            DatabaseSchemeUpdater.EnsureBatchJobTable(null);
            model.BatchJobViewModel = new BatchJobViewModel
            {
                RunningJob = IVObjectFactory.GetInstance<IBatchJobRepository>().GetLatestJob<UpgradeDatabaseBatchJob>()
            };
            return model;
        }

        public override void PerformStep(Controller controller, SetupModel model)
        {
            UpgradeDatabaseBatchJob.TriggerDatabaseUpdate();
        }
    }
}
