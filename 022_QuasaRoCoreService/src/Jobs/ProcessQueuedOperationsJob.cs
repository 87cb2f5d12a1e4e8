/*
 * Works through queued operations under a distributed lock, handing each one to statically
 * registered dispatchers. Run takes the lock named by JobId and calls RunJob. RunJob fetches
 * operations one at a time, offers each to the dispatchers in registration order, and then
 * deletes, requeues or postpones it based on the outcome. The dispatcher list is static, so
 * registrations are shared by every instance of the job.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Serialization;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Scheduler;
using QuasaRo.Core.DataAccess.Repositories;

namespace QuasaRo.Core.Service.Jobs
{
    [ScheduledJob(Id = JobId)]
    public class ProcessQueuedOperationsJob : IScheduledJob2, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ProcessQueuedOperationsJob));

        private static readonly IList<IQueueDispatcher> QueueDispatchers = new List<IQueueDispatcher>();

        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(3);

        public const string JobId = "ProcessQueuedOperationsJob";

        /// <summary>
        /// Registering a dispatcher that the list already contains by equality has no effect, so
        /// the order of first registration sets dispatch priority.
        /// </summary>
        public static void RegisterQueueDispatcher(IQueueDispatcher queueDispatcher)
        {
            if (QueueDispatchers.Contains(queueDispatcher))
            {
                return;
            }
            QueueDispatchers.Add(queueDispatcher);
        }
        public void Dispose()
        {
        }
        public void Run(ICancellationToken cancellationToken)
        {
            // Waits up to 10 seconds for the lock. A timeout is logged at debug level as a
            // concurrent run, and other lock failures as warnings. Exceptions from RunJob,
            // including cancellation, pass through.
            var lockFactory = IVObjectFactory.GetInstance<IDistributedLockFactory>();
            try
            {
                //we can acuire the lock instantly if we already have it (and its a reentrant lock)
                using (lockFactory.AcquireLock(JobId, TimeSpan.FromSeconds(10)))
                {
                    RunJob(cancellationToken);
                }
            }
            catch (DistributedLockTimeoutException ex)
            {
                Log.Debug("Timeout waiting for lock. Another instance of the job is already running", ex);
            }
            catch (DistributedLockException ex)
            {
                Log.Warn("Cannot acquire lock.", ex);
            }
        }

        private void RunJob(ICancellationToken cancellationToken)
        {
            // Without dispatchers, every operation would be deleted as unimplemented below, so the
            // run stops before fetching any.
            if (QueueDispatchers.Count == 0)
            {
                Log.Warn("No Queue dispatchers active, probably in a bad state, aborting.");
                return;
            }
            var repository = IVObjectFactory.GetInstance<IQueuedOperationRepository>();
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Timeout is passed with every fetch, and a null result ends the run.
                var queuedOperation = repository.GetNextUpdate(Timeout);
                if (queuedOperation == null)
                {
                    break;
                }

                // Debug logging is skipped for these three operation kinds, but they are still
                // dispatched.
                if (queuedOperation.Operation != QuasaRo.Common.Data.QueuedOperations.Assets && queuedOperation.Operation != QuasaRo.Common.Data.QueuedOperations.EnsureAssetConversions && queuedOperation.Operation != QuasaRo.Common.Data.QueuedOperations.PreCreateThumb)
                {
                    Log.Debug($"Processing queued operation {queuedOperation.Id} {queuedOperation.Operation} {queuedOperation.Argument}");
                }
                try
                {

                    var handled = false;
                    foreach (var queueDispatcher in QueueDispatchers)
                    {
                        // A null result means this dispatcher does not take the operation, and the
                        // next dispatcher is tried. The first non-null result ends the search:
                        // true deletes the operation, while false clears Started and saves it so
                        // it stays queued.
                        var res = queueDispatcher.HandleOperation(queuedOperation, cancellationToken);
                        if (res.HasValue)
                        {
                            if (res.Value)
                            {
                                repository.Delete(queuedOperation.Id);
                                handled = true;
                                Log.Debug($"Processing of queued operation {queuedOperation.Id} completed");
                                break;
                            }

                            //Operation handled but not complete, return to queue
                            queuedOperation.Started = null;
                            repository.Update(queuedOperation);
                            handled = true;
                            Log.Debug($"Processing of queued operation {queuedOperation.Id} partially completed");
                            break;
                        }
                    }

                    // An operation that no dispatcher claimed is logged in full as JSON and then
                    // deleted.
                    if (!handled)
                    {
                        Log.Warn($"Processing queued operation {queuedOperation.Operation} is not implemented. Deleting operation {JsonConverter.Default.Serialize(queuedOperation)}");
                        repository.Delete(queuedOperation.Id);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Started is reset and saved before rethrowing, so a cancelled operation goes
                    // back to the queue as not started.
                    Log.Debug("Operation was cancelled, resetting queued operation");
                    queuedOperation.Started = null;
                    repository.Update(queuedOperation);
                    throw;

                }
                catch (QueuedOperationPostponedException ex)
                {
                    Log.Debug("Operation was postponed");
                    // Started is set to the current UTC time plus the exception's Delay. For
                    // example, a 5-minute delay stores now plus 5 minutes.
                    queuedOperation.Started = DateTime.UtcNow.Add(ex.Delay);
                    repository.Update(queuedOperation);
                }
                catch (Exception ex)
                {
                    // Any other failure is only logged. The operation is neither deleted nor
                    // updated, and the loop moves on to the next fetch.
                    Log.Error("Processing queued operation failed", ex);
                }
            }
            Log.Debug("All available queued operation jobs processed");
        }
    }

    /// <summary>
    /// Caught by RunJob around HandleOperation. Its Delay is added to the current UTC time to set
    /// the operation's Started.
    /// </summary>
    public class QueuedOperationPostponedException : Exception
    {
        public TimeSpan Delay { get; }

        public QueuedOperationPostponedException(string message, TimeSpan delay, Exception innerException) :base(message, innerException)
        {
            Delay = delay;
        }
    }
}
