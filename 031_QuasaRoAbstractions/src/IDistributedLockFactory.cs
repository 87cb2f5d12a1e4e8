/*
 * Contract for acquiring a lock on a named resource within a timeout, returned as an IDisposable.
 */
using System;

namespace QuasaRo.Abstractions
{
    public interface IDistributedLockFactory
    {
        IDisposable AcquireLock(string resource, TimeSpan timeout);
    }
}
