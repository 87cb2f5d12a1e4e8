/*
 * Runs queued batch jobs one at a time while holding a distributed lock named after the job id, so
 * concurrent instances do not overlap. Under the lock it first marks every job still recorded as
 * Running as Failed. It then repeatedly fetches Queued jobs and executes each one, re-querying
 * until a fetch returns none. Each job is built from the type name and configuration stored in its
 * row, and its outcome is recorded through a BatchJobLogger.
 */
using System;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.DataAccess.Repositories;

namespace QuasaRo.Core.Service.Jobs
{
    [Common.Scheduler.ScheduledJobAttribute(Id = JobId)]
    public class BatchJobExecutingJob : Common.Scheduler.IScheduledJob2
    {
        public const string JobId = "BatchJobExecutingJob";

        private static readonly ILog Log = LogManager.GetLogger(typeof(BatchJobExecutingJob));

        public void Dispose()
        {
        }

        public void Run(ICancellationToken cancellationToken)
        {
            var lockFactory = IVObjectFactory.GetInstance<IDistributedLockFactory>();
            try
            {
                // Waits up to 10 seconds for the lock; disposing it at the end of the using block
                // releases it even when RunJob throws.
                using (lockFactory.AcquireLock(JobId, TimeSpan.FromSeconds(10)))
                {
                    RunJob(cancellationToken);
                }
            }
            catch (DistributedLockTimeoutException)
            {
                Log.Debug("Timeout waiting for lock. Another instance of the job is already running");
            }
            catch (DistributedLockException e)
            {
                Log.Warn("Cannot acquire lock.", e);
            }
        }

        private static void RunJob(ICancellationToken cancellationToken)
        {
            var batchJobRepository = IVObjectFactory.GetInstance<IBatchJobRepository>();
            // Because this runs under the lock, no other instance is executing, so a job still
            // marked Running is treated as left by an aborted run.
            var jobs = batchJobRepository.GetJobs(BatchJobStatus.Running, null);
            foreach (DbBatchJob job in jobs)
            {
                cancellationToken.ThrowIfCancellationRequested();
                batchJobRepository.UpdateStatus(job.Id, "Job found marked as running but must have been aborted", null, BatchJobStatus.Failed);
            }

            // Re-querying after each pass picks up jobs queued meanwhile; the loop ends only when
            // executed jobs stop appearing as Queued.
            do
            {
                jobs = batchJobRepository.GetJobs(BatchJobStatus.Queued, null);
                foreach (DbBatchJob job in jobs)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Core.Jobs.IBatchJob batchJob = CreateJobInstance(job);
                    var batchJobLogger = new BatchJobLogger(job.Id, batchJobRepository);
                    batchJobLogger.UpdateProgress(0, "Job started");
                    try
                    {
                        string result = batchJob.Execute(batchJobLogger, cancellationToken);
                        batchJobLogger.Succeeded(result);
                    }
                    catch (Exception ex)
                    {
                        // A failure is recorded through the logger and also as a Failed status
                        // holding the full exception text.
                        batchJobLogger.Failed($"Batch Job with id {job.Id} failed.", ex);
                        batchJobRepository.UpdateStatus(job.Id, BaseException.ExceptionToString(ex), null, BatchJobStatus.Failed);
                    }
                }
            } while (jobs.Count > 0);
        }

        /// <summary>
        /// The instance is created from the type name stored in the row; JobId is set before
        /// ReadConfig parses the stored configuration.
        /// </summary>
        private static Core.Jobs.IBatchJob CreateJobInstance(DbBatchJob dbBatchJob)
        {
            var job = ActivatorUtil.CreateInstance<Core.Jobs.IBatchJob>(dbBatchJob.Type);
            job.JobId = dbBatchJob.Id;
            job.ReadConfig(dbBatchJob.Configuration);
            return job;
        }
    }
}
