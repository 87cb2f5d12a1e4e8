using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuasaRo.Common.Lib.Logging;
using QuasaRo.Common.Services;
using QuasaRo.Core.DataAccess;

namespace QuasaRo.Core.Host
{
    /// <summary>
    /// Runs each added job whenever it is due, each on its own worker, one run of a job at a time.
    /// </summary>
    public class ScheduledJobEngine
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ScheduledJobEngine));
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(10);
        private readonly IRepositoryFactory _repositoryFactory;
        private readonly IServiceFactory _serviceFactory;
        private readonly List<ScheduledJobHelper> _jobs = new List<ScheduledJobHelper>();
        private readonly Dictionary<ScheduledJobHelper, Task> _running = new Dictionary<ScheduledJobHelper, Task>();
        private CancellationTokenSource _shutdown;
        private Timer _timer;

        public ScheduledJobEngine(IRepositoryFactory repositoryFactory, IServiceFactory serviceFactory)
        {
            _repositoryFactory = repositoryFactory;
            _serviceFactory = serviceFactory;
        }

        public void Add(ScheduledJobHelper job)
        {
            lock (_jobs)
            {
                _jobs.Add(job);
            }
        }

        public void StartUp()
        {
            ShutDown();
            Log.Debug("Starting scheduled job engine with " + _jobs.Count + " jobs");
            _shutdown = new CancellationTokenSource();
            _timer = new Timer(s => RunDueJobs(), null, TimeSpan.Zero, PollInterval);
        }

        public void ShutDown()
        {
            if (_timer == null)
            {
                return;
            }
            _timer.Dispose();
            _timer = null;
            _shutdown.Cancel();
            Task[] running;
            lock (_jobs)
            {
                _jobs.ForEach(j => j.Stop());
                running = _running.Values.ToArray();
            }
            if (!Task.WaitAll(running, StopTimeout))
            {
                Log.Warn("Scheduled jobs still running at shut down");
            }
            Log.Debug("Scheduled job engine shut down");
        }

        private void RunDueJobs()
        {
            var token = _shutdown.Token;
            lock (_jobs)
            {
                foreach (var job in _jobs.Where(j => !_running.ContainsKey(j) && j.IsDue(DateTime.Now)))
                {
                    _running[job] = Task.Run(() => RunJob(job, token));
                }
            }
        }

        private void RunJob(ScheduledJobHelper job, CancellationToken token)
        {
            try
            {
                if (!token.IsCancellationRequested)
                {
                    job.Run(_repositoryFactory, _serviceFactory, token);
                }
            }
            catch (Exception e)
            {
                Log.Error("Scheduled job " + job.ScheduledJob.Name + " failed. " + e.Message, e);
            }
            finally
            {
                lock (_jobs)
                {
                    _running.Remove(job);
                }
            }
        }
    }
}
