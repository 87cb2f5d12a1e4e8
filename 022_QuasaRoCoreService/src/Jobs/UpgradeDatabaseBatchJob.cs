using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.Data;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Scheduler;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Jobs;

namespace QuasaRo.Core.Service.Jobs
{
    public class UpgradeDatabaseBatchJob : BatchJob<UpdateDatabaseBatchJobConfiguration>
    {
        public override string Execute(IBatchJobLogger logger, ICancellationToken cancellationToken)
        {
            // Cached application settings are cleared before the upgrade, so later reads go to the
            // database.
            IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>().Clear();

            SqlUtil.ProgressReportingAction = (done, total) =>
            {
                // The percentage is 100 * done / total computed in double; for example, 3 of 12
                // scripts gives 25. A total of zero would make the division undefined.
                logger.UpdateProgress((int)(100 *(double)done / total), $"{done} scripts of {total} has been executed. ({total - done} scripts left)");
                System.Threading.Thread.Sleep(10); // let the windows service endpoint get the chance to fetch the log updates
            };

            DatabaseSchemeUpdater.UpdateDatabaseSchemeIfNecessary(false, logger);

            return "Database Upgrade finished successfully!";
        }

        public static DbBatchJob TriggerDatabaseUpdate()
        {
            // Makes sure the batch job table exists before the job record is looked up or created.
            DatabaseSchemeUpdater.EnsureBatchJobTable(null);

            // If in windows service and the databaseScheme is upgraded, the batchjob system is initialized
            // just before the scheme is updated, thus the following is needed to make sure that 
            // the upgrade of the scheme is properly logged. If completed it will not create a table again.
            // It would be sweet if we could use procedures, but they require that the installed is used and
            // many database installations doesn't allow that.

            var batchJob = IVObjectFactory.GetInstance<IBatchJobRepository>();
            var dbBatchJobUpgradeDatabase = batchJob.GetLatestJob<UpgradeDatabaseBatchJob>();
            // A new job record is created unless the latest one is Completed or Pending, so a
            // finished, aborted or failed upgrade gets a fresh record.
            if (dbBatchJobUpgradeDatabase == null || 
                (dbBatchJobUpgradeDatabase.Status != BatchJobStatus.Completed && dbBatchJobUpgradeDatabase.Status != BatchJobStatus.Pending))
            {
                dbBatchJobUpgradeDatabase = new UpgradeDatabaseBatchJob().SerializeToNewDbBatchJob();
                batchJob.Create(dbBatchJobUpgradeDatabase);
            }

            // Only records not in Finished, Aborted or Error state start the executing job
            // immediately.
            if (dbBatchJobUpgradeDatabase.Status != BatchJobStatus.Finished && 
                dbBatchJobUpgradeDatabase.Status != BatchJobStatus.Aborted &&
                dbBatchJobUpgradeDatabase.Status != BatchJobStatus.Error)
            {
                // trigger the executing job almost immediately
                // event if we let the job run periodically then Aborted and Error state will not trigger the execution of the job, but it will be run later manually if nessecesary
                var scheduledJobEngine = IVObjectFactory.GetInstance<IScheduledJobEngine>();

                // The executing job is registered with a 10 interval before it is triggered, so it
                // exists when the trigger fires.
                scheduledJobEngine.AddOrUpdateJob(new global::QuasaRo.Common.ScheduledJob()
                {
                    Type = typeof(BatchJobExecutingJob).AssemblyUnqualifiedName(),
                    Interval = 10
                });

                scheduledJobEngine.TriggerJob(BatchJobExecutingJob.JobId);
            }

            return dbBatchJobUpgradeDatabase;
        }
    }

    public class UpdateDatabaseBatchJobConfiguration
    {}
}
