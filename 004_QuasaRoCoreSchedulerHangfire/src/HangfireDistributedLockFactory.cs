/*
 * Acquires distributed locks through Hangfire's SQL Server storage, which must already be
 * installed as JobStorage.Current. Disposing the returned object releases the lock. Hangfire's
 * failures are mapped onto the application's own lock exceptions.
 */
using System;
using Hangfire;
using Hangfire.SqlServer;
using QuasaRo.Abstractions;

namespace QuasaRo.Core.Scheduler.Hangfire
{
  public class HangfireDistributedLockFactory : IDistributedLockFactory
  {
    public IDisposable AcquireLock(string resource, TimeSpan timeout)
    {
      var storage = JobStorage.Current as SqlServerStorage;
      if (storage == null)
      {
        throw new DistributedLockException("No SqlServerStorage has been assigned to the JobStorage.Current");
      }

      try
      {
        return storage.GetConnection().AcquireDistributedLock(resource, timeout);
      }
      catch (global::Hangfire.Storage.DistributedLockTimeoutException)
      {
        throw new DistributedLockTimeoutException($"Timeout elapsed before obtaining a distributed lock on '{resource}'. Timeout: {timeout}");
      }
      catch (Exception ex)
      {
        throw new DistributedLockException(ex.Message, ex);
      }
    }
  }
}
