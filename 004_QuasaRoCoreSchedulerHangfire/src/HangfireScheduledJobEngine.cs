/*
 * Runs the application's scheduled jobs on Hangfire with SQL Server storage. StartUp installs that
 * storage as JobStorage.Current, starts the worker server and mounts the dashboard; every other
 * member relies on that global storage, so StartUp must run first. AddOrUpdateJob turns a
 * ScheduledJob into a one-off or recurring Hangfire job. TriggerJob fires a recurring job by id
 * unless the monitoring API shows it already enqueued or processing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Hangfire;
using Hangfire.SqlServer;
using QuasaRo.Abstractions;
using QuasaRo.Common;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Common.Scheduler;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess;
using Owin;

namespace QuasaRo.Core.Scheduler.Hangfire
{
  public class HangfireScheduledJobEngine : IScheduledJobEngine
  {
    internal static readonly ILog Log = LogManager.GetLogger(typeof (HangfireScheduledJobEngine));
    private BackgroundJobServer _server;
    /// <summary>
    /// Time zone applied to every recurring job. It stays the machine's local zone until StartUp
    /// reads the instance setting.
    /// </summary>
    private TimeZoneInfo _localTimeZone = TimeZoneInfo.Local;

    public void StartUp(IAppBuilder app)
    {
      // Disposes any server from an earlier StartUp, so a repeated call does not leave two servers
      // processing jobs.
      ShutDown();

      Log.Debug("Startup hangfire");
      var dbSettingsHelper = IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>();
      _localTimeZone = dbSettingsHelper.InstanceSettings.GetTimeZone();
      var configuration = IVObjectFactory.GetInstance<IConfiguration>();
      Log.Debug("Configuring SqlServerStorage");
      var sqlStorage = new SqlServerStorage(configuration.ConnectionString, new SqlServerStorageOptions()
      {
        PrepareSchemaIfNecessary = true,
        EnableHeavyMigrations = true
      });
      
      // Set before the server is built, because a BackgroundJobServer created without explicit
      // storage uses JobStorage.Current. HangfireDistributedLockFactory also requires this to be a
      // SqlServerStorage.
      JobStorage.Current = sqlStorage;
      
      Log.Debug("Configuring Background job server");
      _server = new BackgroundJobServer(new BackgroundJobServerOptions()
      {
        WorkerCount = 5,
        StopTimeout = TimeSpan.FromSeconds(10),
      });

      Log.Debug("Activating dashboard");
      app.UseHangfireDashboard("/jobmonitor", new DashboardOptions()
      {
        Authorization = new[] { new GlobalAdminOnlyAuthorizationFilter() }
      });

      RecurringJob.RemoveIfExists("ProcessSearchIndexQueueJob");
      Log.Debug("Startup hangfire completed");
    }

    public void SetJobs(IList<ScheduledJob> jobs)
    {
      foreach (var job in jobs)
      {
        AddOrUpdateJob(job);
      }
    }

    public void AddOrUpdateJob(ScheduledJob job)
    {
      IJobInvoker jobInvoker;
      try
      {
        // Throws for an unparseable or unloadable type, or for an invoker that cannot be built;
        // the job is then logged and skipped.
        jobInvoker = JobUtil.GetJobInvoker(job);
      }
      catch (Exception ex)
      {
        Log.Warn($"The job {job.Name} ({job.ScheduledJobId}) is not valid", ex);
        return;
      }

      var recurringJobOptions = new RecurringJobOptions
      {
        TimeZone = _localTimeZone
      };

      // A null invoker means the type does not implement IScheduledJob2. The job then runs through
      // JobUtil.StartJob, and only if it is an IScheduledJob.
      if (jobInvoker == null)
      {
        if (!JobUtil.IsValid(job))
        {
          Log.Warn($"The job {job} is not valid");
          return;
        }

        if (!job.Interval.HasValue)
          return;

        if (job.Interval == 0)
        {
          // Hangfire stores the lambda's arguments, so the whole ScheduledJob is saved. It
          // replaces JobCancellationToken.Null with a live token at run time.
          BackgroundJob.Enqueue(() => JobUtil.StartJob(JobCancellationToken.Null, job));
        }
        else
        {
          // The recurring id joins the database id and the name, so ScheduledJobId 7 named Cleanup
          // gives iv-7-Cleanup. The interval is rounded to a cron expression.
          RecurringJob.AddOrUpdate($"iv-{job.ScheduledJobId}-{job.Name}", () => JobUtil.StartJob(JobCancellationToken.Null, job), JobUtil.MinToCron(job.Interval.Value), recurringJobOptions);
        }
      }
      else
      {
        // A non-empty Cron takes precedence over Interval. The recurring id is the invoker's
        // JobId, the same id that RemoveJob and TriggerJob use.
        if (!string.IsNullOrEmpty(job.Cron))
        {
          RecurringJob.AddOrUpdate(jobInvoker.JobId, () => jobInvoker.Run(JobCancellationToken.Null), job.Cron, recurringJobOptions);
        }
        else
        {
          if (!job.Interval.HasValue)
            return;

          if (job.Interval == 0)
          {
            BackgroundJob.Enqueue(() => jobInvoker.Run(JobCancellationToken.Null));
          }
          else
          {
            RecurringJob.AddOrUpdate(jobInvoker.JobId, () => jobInvoker.Run(JobCancellationToken.Null), JobUtil.MinToCron(job.Interval.Value), recurringJobOptions);
          }
        }
      }
    }

    public void RemoveJob(Type jobType)
    {
      RecurringJob.RemoveIfExists(JobUtil.GetJobId(jobType));
    }

    public void TriggerJob(string jobId)
    {
      try
      {
        // Either check suppresses the trigger. Errors are logged, not thrown to the caller.
        if (IsJobProcessing(jobId))
        {
          Log.Debug("Job " + jobId + " is already processing.");
          return;
        }

        if (IsJobQueued(jobId))
        {
          Log.Debug("Job " + jobId + " is already queued.");
          return;
        }

        RecurringJob.TriggerJob(jobId);
        Log.Debug("Job " + jobId + " triggered.");
      }
      catch (Exception ex)
      {
        Log.Error("Trigger job " + jobId + " failed.", ex);
      }
    }

    /// <summary>
    /// Pages through each queue 100 jobs at a time, and a page shorter than 100 ends that queue.
    /// For example, 250 enqueued jobs are read at offsets 0, 100 and 200.
    /// </summary>
    private static bool IsJobQueued(string jobId)
    {
      var monitoringApi = JobStorage.Current.GetMonitoringApi();
      var queueWithTopEnqueuedJobsDtos = monitoringApi.Queues();
      foreach (var queue in queueWithTopEnqueuedJobsDtos)
      {
        var offset = 0;
        while (true)
        {
          var topEnqueuedJobsDtos = monitoringApi.EnqueuedJobs(queue.Name, offset, 100);
          if (topEnqueuedJobsDtos.Any(k => MatchesJobId(k.Value.Job, jobId)))
          {
            return true;
          }

          if (topEnqueuedJobsDtos.Count < 100)
          {
            break;
          }

          offset += 100;
        }
      }

      return false;
    }

    private static bool IsJobProcessing(string jobId)
    {
      var monitoringApi = JobStorage.Current.GetMonitoringApi();
      var offset = 0;
      while (true)
      {
        var processingJobDtos = monitoringApi.ProcessingJobs(offset, 100);
        if (processingJobDtos.Any(k => MatchesJobId(k.Value.Job, jobId)))
        {
          return true;
        }

        if (processingJobDtos.Count < 100)
        {
          break;
        }

        offset += 100;
      }

      return false;
    }

    private static bool MatchesJobId(global::Hangfire.Common.Job job, string jobId)
    {
      if (job == null)
      {
        return false;
      }

      if (job.Type == null || !typeof(IJobInvoker).IsAssignableFrom(job.Type))
      {
        return false;
      }

      // The instance is built only to read JobId, which the JobInvoker<T> constructor computes
      // rather than Hangfire storing it.
      var jobInvoker = Activator.CreateInstance(job.Type) as IJobInvoker;
      return jobInvoker != null && Equals(jobId, jobInvoker.JobId);
    }

    public void ShutDown()
    {
      if (_server != null)
      {
        _server.Dispose();
        _server = null;
      }
    }
  }
}
