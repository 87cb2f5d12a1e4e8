/*
 * Lets Hangfire run an IScheduledJob2 type by its type alone. The id is derived from T, and each
 * run creates a fresh T, runs it with a wrapped cancellation token and disposes it.
 */
using Hangfire;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Scheduler;
using QuasaRo.Core.Common.Security;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.Jobs;
using QuasaRo.Core.Lib;

namespace QuasaRo.Core.Scheduler.Hangfire
{
  public class JobInvoker<T> : IJobInvoker where T : IScheduledJob2, new()
  {
    public string JobId { get; }

    public JobInvoker()
    {
      JobId = JobUtil.GetJobId(typeof(T));
    }

    public void Run(IJobCancellationToken cancellationToken)
    {
      // As in JobUtil.StartJob: skipped in read-only mode, run under the core principal.
      if (ApplicationSettings.Instance.IsReadOnly)
      {
        HangfireScheduledJobEngine.Log.Warn(string.Format("Scheduled Jobs disabled since Application is in ReadOnly mode. Job '{0}' was not started.", JobId));
        return;
      }

      QuasaRoCorePrincipal.ImpersonateCurrentThread();
      // The ScheduledJobState carrying this id is in place only while the job runs. The context
      // and the job are disposed even if Run throws.
      using (new Context<ScheduledJobState>(new ScheduledJobState(JobId)))
      using (var job = new T())
      {
        job.Run(new HangfireCancellationTokenWrapper(cancellationToken));
      }
    }
  }
}
