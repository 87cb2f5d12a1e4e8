/*
 * Windows service that sets up the dependency container, caches, logging and distributed locks in
 * its constructor, then starts the scheduled job engine in the background. Start, Continue and
 * console start all go through ActionStarter. ActionStarter calls ServiceStartAction every five
 * seconds until one attempt reports success, so the service still comes up when the database is
 * not reachable at first. ServiceStartAction points Hangfire at SQL Server, loads every scheduled
 * job that has an interval, and starts a ScheduledJobEngine with them. Stop and Pause stop the
 * retry timer and shut that engine down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Threading;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Configuration;
using QuasaRo.Core.Common.Cache;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using QuasaRo.Common.Lib.Logging;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Scheduler;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Service;
using QuasaRo.Core.Util;
using QuasaRo.Common.Services;
using QuasaRo.Abstractions;
using QuasaRo.Core.Platform;
using QuasaRo.Core.Common.Security;
using System.ServiceProcess;
using System.Diagnostics;
using Hangfire;
using Hangfire.SqlServer;
using QuasaRo.Core.Scheduler.Hangfire;

namespace QuasaRo.Core.Host
{
    public sealed class QuasaRoHostService : ServiceBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(QuasaRoHostService));
        /// <summary>
        /// Created anew by each successful ServiceStartAction and shut down by StopService. It is
        /// null until the first success.
        /// </summary>
        private ScheduledJobEngine _jobEngine;
        /// <summary>
        /// Created once in the constructor and reused for every start and stop.
        /// </summary>
        private readonly ActionStarter _actionStarter;

        /// <summary>
        /// Gets or sets the service factory.
        /// </summary>
        /// <value>The service factory.</value>
        private IServiceFactory ServiceFactory
        { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuasaRoHostService"/> class.
        /// </summary>
        public QuasaRoHostService()
        {
            InitializeComponent();
            
            // Entries go to the Application event log under this source. AutoLog makes ServiceBase
            // record start, stop, pause and continue there.
            EventLog.Log = "Application";
            EventLog.Source = "QuasaRo Host Service";

            AutoLog = true;
            // Pause and Continue map to a full stop and a full start of the job engine.
            CanPauseAndContinue = true;
            // as the web application does it: the object caches the data access uses come first
            IVObjectFactory.Container.ConfigureObjectCacheAccordingToConfiguration();
            // the micro cache the cached repositories invalidate (the web application's BootstrapQuasaRoCore sets it)
            MicroCacheFactory.Instance = new MicroCache(new MicroCacheOptions(), NullLogger<MicroCache>.Instance);
            StructureMapBootStrapper<CoreServiceContainerConfigurator>.Bootstrap();
            // as the web application does it: the platform provider the config names (upload and zip folders, and the
            // IConfiguration the database context reads its connection string through)
            ServerPlatformService.ConfigureDependencyContainer(IVObjectFactory.Container);
            // the jobs' logging (QuasaRo.Core.Common.Logging, set by the web application's BootstrapQuasaRoCore)
            // writes through the host's log4net configuration
            Core.Common.Logging.LogManager.Configure(LoggerFactory.Create(logging => logging.AddLog4Net(new Log4NetProviderOptions { ExternalConfigurationSetup = true, LoggerRepository = log4net.LogManager.GetRepository().Name })));
            // the jobs take their distributed locks as in the web application (storage set in ServiceStartAction)
            IVObjectFactory.Container.Configure(x => x.For<IDistributedLockFactory>().Use(new HangfireDistributedLockFactory()));
            // Passed to each ScheduledJobEngine that ServiceStartAction creates.
            ServiceFactory = new StructureMapServiceFactory();
            Thread.CurrentPrincipal = new QuasaRoCorePrincipal();

            AppDomain.CurrentDomain.UnhandledException +=
                    (s, e) => Log.Error("Unhandled exception caught", e.ExceptionObject as Exception);

            // ServiceStartAction is run by ActionStarter on a background worker, never directly by
            // the service callbacks.
            _actionStarter = new ActionStarter(ServiceStartAction);
        }
       
        /// <summary>
        /// Starters the service without being registered as a Windows service. Used for debugging
        /// </summary>
        internal void ConsoleStart()
        {
            StartService();
        }

        /// <summary>
        /// Stops the service without being registered as a Windows service. Used for debugging
        /// </summary>
        internal void ConsoleStop()
        {
            StopService();
        }

        /// <summary>
        /// When implemented in a derived class, executes when a Pause command is sent to the service by the Service Control Manager (SCM). Specifies actions to take when a service pauses.
        /// </summary>
        protected override void OnPause()
        {
            Log.Debug("Pause initiated");
            // Pause is a full stop: the job engine is shut down, and the next Continue builds a
            // new one.
            StopService();
            Log.Debug("Pause completed");
        }

         /// <summary>
        /// When implemented in a derived class, executes when a Continue command is sent to the service by the Service Control Manager (SCM). Specifies actions to take when a service resumes normal functioning after being paused.
        /// </summary>
        protected override void OnContinue()
        {
            Log.Debug("Continue initiated");
            StartService();
            Log.Debug("Continue completed");
        }

        /// <summary>
        /// When implemented in a derived class, executes when a Start command is sent to the service by the Service Control Manager (SCM) or when the operating system starts (for a service that starts automatically). Specifies actions to take when the service starts.
        /// </summary>
        /// <param name="args">Data passed by the start command.</param>
        protected override void OnStart(string[] args)
        {
            StartService();
        }

        /// <summary>
        /// When implemented in a derived class, executes when a Stop command is sent to the service by the Service Control Manager (SCM). Specifies actions to take when a service stops running.
        /// </summary>
        protected override void OnStop()
        {
            StopService();
        }

        /// <summary>
        /// Starts the service.
        /// </summary>
        private void StartService()
        {
            // Returns at once. The real start runs on ActionStarter's timer and worker, so OnStart
            // does not block the service control manager.
            _actionStarter.Start();
        }

        /// <summary>
        /// Stops the service.
        /// </summary>
        private void StopService()
        {
            // The start timer is stopped first and any running start attempt is waited for, so no
            // engine is created after the shutdown below.
            _actionStarter.Stop();
            Log.Debug("Service stop initiated");
            try
            {
                if (_jobEngine != null)
                {
                    // If no start attempt has succeeded yet, _jobEngine is null and there is
                    // nothing to shut down.
                    _jobEngine.ShutDown();
                }
                Log.Debug("service stop completed.");
            }
            catch (Exception e)
            {
                Log.Error("error stopping service. " + e.Message, e);
            }
        }

        /// <summary>
        /// Starts the Service. It assumes that db is up and running. if not it'll wait for it to start 
        /// </summary>
        /// <returns></returns>
        private bool ServiceStartAction()
        {
            Log.Debug("Service start initiated");
            int poolThreads;
            int ioThreads;
            // Logged only for diagnostics; the limits are not changed.
            ThreadPool.GetMaxThreads(out poolThreads, out ioThreads);
            Log.Debug("MaxThreads " + poolThreads + ", " + ioThreads);
            try
            {
                // Set before the job engine starts, so the distributed locks registered in the
                // constructor have storage. PrepareSchemaIfNecessary creates the Hangfire schema
                // on the first run. Any exception here, such as an unreachable database, returns
                // false, and the timer tries again.
                JobStorage.Current = new SqlServerStorage(IVObjectFactory.GetInstance<IConfiguration>().ConnectionString, new SqlServerStorageOptions { PrepareSchemaIfNecessary = true, EnableHeavyMigrations = true });
                var jobs = new List<DbScheduledJob>();
                var repository = IVObjectFactory.GetInstance<IScheduledJobRepository>();
                // Jobs without an Interval are left out and never reach the engine.
                jobs.AddRange(repository.GetAll().Where(j => j.Interval.HasValue));
                _jobEngine = new ScheduledJobEngine(new StructureMapRepositoryFactory(), ServiceFactory);

                foreach (var scheduledJob in jobs)
                {
                    Log.Debug("Creating scheduled job " + scheduledJob.Name);
                    // A job that fails to build is logged and skipped, so one bad job does not
                    // stop the others.
                    try
                    {
                        var sj = new ScheduledJobHelper(scheduledJob);
                        _jobEngine.Add(sj);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Error initiating scheduled job " + scheduledJob.GetType().FullName + ". " + e.Message, e);
                        continue;
                    }
                }
                _jobEngine.StartUp();
                // true tells ActionStarter to stop retrying.
                return true;
            }
            catch (Exception e)
            {
                Log.Error("error starting service. " + e.Message, e);
                // false makes ActionStarter try again on its next tick.
                return false;
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private IContainer components = null;
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "QuasaRoHostService";
        }

        /// <summary>
        /// Runs a start action on a BackgroundWorker and repeats every TimerInterval until one run
        /// returns true. The timer only polls: it skips a tick while a run is still busy, and once
        /// _started is set it stops itself on the next tick.
        /// </summary>
        private class ActionStarter
        {
            internal ActionStarter(Func<bool> startAction)
            {
                // Created with no due time, so nothing runs until Start.
                _startTimer = new Timer((s) => InitServiceStart(startAction));          
            }

            private void InitServiceStart(Func<bool> startAction)
            {
                // Checked on the tick after success, so the timer fires once more. For example, a
                // success at 12 s stops the timer at the 15 s tick.
                if (_started)
                {
                    StopStartTimer();
                    return;
                }
                // The worker is created lazily and reused across attempts. StopStartTimer drops
                // it, so a later Start builds a new one.
                if(_startWorker == null)
                {
                    _startWorker = new BackgroundWorker();
                    _startWorker.DoWork += (sender, args) => 
                    {
                        try
                        {
                            // An exception counts as a failed attempt, just like false.
                            if (startAction())
                                _started = true;
                        }
                        catch (Exception e)
                        {
                            Log.Error("Error starting service. " + e.Message, e);
                        }
                    };
                }
                // An attempt that takes longer than five seconds is not overlapped; later ticks
                // just return until it finishes.
                if(_startWorker.IsBusy)
                {
                    return;
                }
                _noOfStartAttempts++;
                Log.Debug("Trying to start service. Attempt#" + _noOfStartAttempts);
                _startWorker.RunWorkerAsync();
            }
            internal void Start()
            {
                _noOfStartAttempts = 0;
                _startTimer.Change(TimeSpan.Zero, TimerInterval);
            }

            private void StopStartTimer()
            {
                _startTimer.Change(-1, -1);
                // Waits in one-second steps for a running attempt to finish, so Stop does not
                // return while ServiceStartAction may still create an engine.
                while (_startWorker != null && _startWorker.IsBusy)
                {
                    Thread.Sleep(1000);
                }
                _startWorker = null;
            }

            internal void Stop()
            {
                StopStartTimer();
                // Cleared so that the next Start makes the timer try a start again.
                _started = false;
            }

            private static readonly TimeSpan TimerInterval = TimeSpan.FromSeconds(5);
            private readonly Timer _startTimer;
            private int _noOfStartAttempts;
            private BackgroundWorker _startWorker;
            private bool _started;
        }
    }
}
