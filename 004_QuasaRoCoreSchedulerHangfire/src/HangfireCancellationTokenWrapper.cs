/*
 * Adapts a Hangfire job cancellation token to the application's ICancellationToken and passes its
 * shutdown token straight through.
 */
using System;
using System.Threading;
using Hangfire;
using QuasaRo.Abstractions;

namespace QuasaRo.Core.Scheduler.Hangfire
{
  public class HangfireCancellationTokenWrapper : ICancellationToken
  {
    private readonly IJobCancellationToken _token;

    public HangfireCancellationTokenWrapper(IJobCancellationToken token)
    {
      _token = token;
    }

    public void ThrowIfCancellationRequested()
    {
      try
      {
        _token.ThrowIfCancellationRequested();
      }
      catch (OperationCanceledException)
      {
        throw;
      }
      catch (Exception ex)
      {
        throw new OperationCanceledException(ex.Message, ex);
      }
    }

    public CancellationToken ShutdownToken
    {
      get { return _token.ShutdownToken; }
    }
  }
}
