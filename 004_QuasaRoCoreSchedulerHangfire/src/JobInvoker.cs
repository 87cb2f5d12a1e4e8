using Hangfire;
using QuasaRo.Core.Common.Scheduler;

namespace QuasaRo.Core.Scheduler.Hangfire
{
  /// <summary>
  /// Wraps an IScheduledJob2 type so Hangfire serialises only the closed generic type; JobId is
  /// derived from T.
  /// </summary>
  public class JobInvoker<T> : IJobInvoker where T : IScheduledJob2, new()
  {
    public string JobId { get; }

    public JobInvoker()
    {
      JobId = JobUtil.GetJobId(typeof(T));
    }
  }
}
