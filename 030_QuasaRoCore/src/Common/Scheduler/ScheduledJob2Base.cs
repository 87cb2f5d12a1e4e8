/*
 * Abstract base for scheduled jobs that run with a cancellation token and follow the dispose
 * pattern, leaving Dispose(bool) empty for subclasses.
 */
using System;
using System.Runtime.ExceptionServices;
using QuasaRo.Abstractions;
using QuasaRo.Core.Common.Exceptions;

namespace QuasaRo.Core.Common.Scheduler
{
    public abstract class ScheduledJob2Base : IScheduledJob2, IDisposable
    {
        public abstract void Run(ICancellationToken cancellationToken);

        ~ScheduledJob2Base()
        {
            // From the finalizer disposing is false, so overrides must then skip managed objects.
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {

        }

    }
}
