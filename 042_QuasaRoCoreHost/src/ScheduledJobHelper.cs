using System;
using System.Threading;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.Logging;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Scheduler;
using QuasaRo.Core.Common.Security;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;

namespace QuasaRo.Core.Host
{
    /// <summary>
    /// One scheduled job row of the database: knows when the job is due (LastRun + Interval minutes; an Interval
    /// of 0 runs once per start) and runs it. The run is claimed in the database first, so of several hosts only
    /// one runs it.
    /// </summary>
    public class ScheduledJobHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ScheduledJobHelper));
        private readonly Type _jobType;
        private IScheduledJob _legacyJob;
        private bool _hasRun;

        public DbScheduledJob ScheduledJob { get; private set; }

        public ScheduledJobHelper(DbScheduledJob scheduledJob)
        {
            ScheduledJob = scheduledJob ?? throw new ArgumentNullException(nameof(scheduledJob));
            // Throws for a type that cannot be loaded, so the host skips the job when adding it.
            _jobType = Type.GetType(scheduledJob.Type, true);
            if (!typeof(IScheduledJob2).IsAssignableFrom(_jobType) && !typeof(IScheduledJob).IsAssignableFrom(_jobType))
            {
                throw new ArgumentException("Type " + scheduledJob.Type + " of job " + scheduledJob.Name + " is not a scheduled job");
            }
        }

        public bool IsDue(DateTime now)
        {
            if (!ScheduledJob.Interval.HasValue)
            {
                return false;
            }
            if (ScheduledJob.Interval.Value == 0)
            {
                return !_hasRun;
            }
            return !ScheduledJob.LastRun.HasValue || ScheduledJob.LastRun.Value.AddMinutes(ScheduledJob.Interval.Value) <= now;
        }

        /// <summary>
        /// Claims the run in the database and runs the job; returns false when another host claimed it first.
        /// </summary>
        public bool Run(IRepositoryFactory repositoryFactory, IServiceFactory serviceFactory, CancellationToken cancellationToken)
        {
            var repository = repositoryFactory.GetRepository<IScheduledJobRepository>();
            var claimed = repository.SetJobLastRunIfNotChanged(ScheduledJob);
            ScheduledJob = repository.Read(ScheduledJob.ScheduledJobId) ?? ScheduledJob;
            if (!claimed)
            {
                Log.Debug("Job " + ScheduledJob.Name + " was run by another host");
                return false;
            }
            _hasRun = true;

            if (ApplicationSettings.Instance.IsReadOnly)
            {
                Log.Warn(string.Format("Scheduled Jobs disabled since Application is in ReadOnly mode. Job '{0}'({1}) was not started.", ScheduledJob.Name, ScheduledJob.ScheduledJobId));
                return true;
            }

            QuasaRoCorePrincipal.ImpersonateCurrentThread();
            Log.Debug("Running job " + ScheduledJob.Name);
            var instance = Activator.CreateInstance(_jobType);
            if (instance is IScheduledJob2 job2)
            {
                using (job2)
                {
                    job2.Run(new CancellationTokenWrapper(cancellationToken));
                }
            }
            else
            {
                _legacyJob = (IScheduledJob)instance;
                _legacyJob.Init(serviceFactory);
                _legacyJob.Start();
            }
            Log.Debug("Job " + ScheduledJob.Name + " completed");
            return true;
        }

        /// <summary>
        /// Signals a started legacy job to stop.
        /// </summary>
        public void Stop()
        {
            _legacyJob?.Stop();
        }
    }
}
