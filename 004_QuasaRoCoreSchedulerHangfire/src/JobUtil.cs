/*
 * Helpers behind the Hangfire engine. They resolve a job's "type, assembly" string to a loaded
 * type, wrap IScheduledJob2 types in JobInvoker<T>, run legacy jobs, derive job ids, and round
 * minute intervals to a five-field cron expression built from fixed minute, hour or day steps.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using Hangfire;
using QuasaRo.Common;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Scheduler;
using QuasaRo.Core.Common.Security;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Configuration;

namespace QuasaRo.Core.Scheduler.Hangfire
{
  internal interface IJobInvoker
  {
    void Run(IJobCancellationToken cancellationToken);

    string JobId { get; }
  }

  internal static class JobUtil
  {
    public static IJobInvoker GetJobInvoker(ScheduledJob job)
    {
      var type = ParseType(job.Type);
      if (type == null)
      {
        throw new ArgumentException(string.Format("Error parsing type {0} for job {1}({2})", job.Type, job.Name, job.ScheduledJobId));
      }
      
      if (!typeof(IScheduledJob2).IsAssignableFrom(type))
      {
        return null;
      }

      // MakeGenericType throws ArgumentException when the type violates JobInvoker<T>'s
      // constraints, such as lacking a public parameterless constructor.
      return Activator.CreateInstance(typeof (JobInvoker<>).MakeGenericType(type)) as IJobInvoker;
    }
    
    [Obsolete("Use IScheduledJob2 instead. Will be removed in version 6.")]
    internal static bool IsValid(ScheduledJob job)
    {
      return GetInstance(job) is IScheduledJob;
    }

    private static object GetInstance(ScheduledJob job)
    {
      var jobType = ParseType(job.Type);
      if (jobType != null)
      {
        return Activator.CreateInstance(jobType);
      }

      return null;
    }

    [Obsolete("Use IScheduledJob2 instead. Will be removed in version 6.")]
    internal static void StartJob(IJobCancellationToken cancellationToken, ScheduledJob job)
    {
      if (job == null)
      {
        throw new ArgumentNullException("job");
      }

      if (ApplicationSettings.Instance.IsReadOnly)
      {
        HangfireScheduledJobEngine.Log.Warn(string.Format("Scheduled Jobs disabled since Application is in ReadOnly mode. Job '{0}'({1}) was not started.", job.Name, job.ScheduledJobId));
        return;
      }

      QuasaRoCorePrincipal.ImpersonateCurrentThread();
      var instance = GetInstance(job);
      var serviceFactory = IVObjectFactory.GetInstance<ICoreServiceFactory>();

      // IScheduledJob is tested first, so a type implementing both interfaces goes through Init
      // and Start. Any other type is created and then ignored.
      if (instance is IScheduledJob scheduledJob)
      {
        scheduledJob.Init(serviceFactory);
        scheduledJob.Start();
      }
      else if (instance is IScheduledJob2 scheduledJob2)
      {
        scheduledJob2.Run(new HangfireCancellationTokenWrapper(cancellationToken));
      }
    }

    private static Type ParseType(string jobType)
    {
      // Splits at the first comma, so "A.B.MyJob, A.Jobs" gives type A.B.MyJob and assembly
      // A.Jobs. Every failure throws ApplicationException.
      var match = Regex.Match(jobType, @"^\s*(?<type>.+?)\s*,\s*(?<assembly>.+)\s*$");
      if (!match.Success) throw new ApplicationException("Cannot parse type " + jobType + ". Not on the format type, assembly.");
      var assemblyName = match.Groups["assembly"].Value;
      var typeName = match.Groups["type"].Value;
      Assembly assembly;
      try
      {
        assembly = Assembly.Load(assemblyName);
      }
      catch (Exception x)
      {
        throw new ApplicationException("Unable to load assembly " + assemblyName, x);
      }
      var error = "Unable to load type " + typeName + " from assembly " + assembly.FullName;
      Type type;
      try
      {
        type = assembly.GetType(typeName);
      }
      catch (Exception x)
      {
        throw new ApplicationException(error, x);
      }

      if (type == null)
      {
        throw new ApplicationException(error);
      }
      return type;
    }

    public static string MinToCron(int minuteInterval)
    {
      if (minuteInterval == 0)
      {
        return string.Empty;
      }

      var hourInterval = (int) Math.Round((double) minuteInterval/ 60);

      // From 1111 minutes the hour count rounds above 18, and the job runs at midnight on a day
      // step. Up to 46 minutes it uses a minute step. Otherwise it runs at minute 0 on an hour
      // step.
      if (hourInterval > 18)
      {
        var dayInterval = (int) Math.Round((double) hourInterval / 24);
        return "0 0 " + GetCronDays(dayInterval) + " * *";
      }

      if (minuteInterval <= 46)
      {
        return GetCronMinutes(minuteInterval) + " * * * *";
      }

      return "0 " + GetCronHours(hourInterval) + " * * *";
    }

    /// <summary>
    /// 1 or less gives every minute, 2 to 6 keep their value, 7 to 10 become 10, 11 to 12 become
    /// 12, 13 to 15 become 15, 16 to 22 become 20, 23 to 45 become 30, and 46 gives minute 0.
    /// </summary>
    private static string GetCronMinutes(int minutes)
    {
      if (minutes < 13)
      {
        if (minutes < 7)
        {
          if (minutes <= 1)
          {
            return "*";
          }

          return string.Format("*/{0}", minutes);
        }

        if (minutes < 11)
        {
          return "*/10";
        }

        return "*/12";
      }

      if (minutes < 23)
      {
        if (minutes < 16)
        {
          return "*/15";
        }

        return "*/20";
      }

      if (minutes < 46)
      {
        return "*/30";
      }

      return "0";
    }

    /// <summary>
    /// 1 or less gives every hour, 2 to 4 keep their value, 5 to 6 become 6, 7 to 9 become 8, and
    /// 10 to 18 become 12.
    /// </summary>
    private static string GetCronHours(int hours)
    {
      if (hours < 10)
      {
        if (hours < 5)
        {
          if (hours <= 1)
          {
            return "*";
          }

          return string.Format("*/{0}", hours);
        }

        if (hours < 7)
        {
          return "*/6";
        }

        return "*/8";
      }

      if (hours < 19)
      {
        return "*/12";
      }

      return "0";
    }

    /// <summary>
    /// 1 or less gives every day, 2 to 3 keep their value, 4 to 5 become 5, 6 stays 6, 7 to 11
    /// become 10, 12 to 16 become 15, and 17 or more give day 1 of each month.
    /// </summary>
    private static string GetCronDays(int days)
    {
      if (days < 6)
      {
        if (days <= 1)
        {
          return "*";
        }

        if (days < 4)
        {
          return string.Format("*/{0}", days);
        }

        return "*/5";
      }

      if (days < 12)
      {
        if (days < 7)
        {
          return "*/6";
        }

        return "*/10";
      }

      if (days < 17)
      {
        return "*/15";
      }

      return "1";
    }

    public static string GetJobId(Type jobType)
    {
      if (jobType == null)
      {
        throw new ArgumentNullException("jobType");
      }

      // Uses the attribute's Id, or else the simple type name, so a class CleanupJob without the
      // attribute gets the id CleanupJob.
      var attribute = ReflectionUtil.GetAttribute<ScheduledJobAttribute>(jobType);
      if (attribute == null)
      {
        attribute = new ScheduledJobAttribute();
        attribute.Id = jobType.Name;
      }

      return attribute.Id;
    }
  }
}
