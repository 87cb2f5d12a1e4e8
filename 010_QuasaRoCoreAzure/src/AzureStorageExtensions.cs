/*
 * Awaits an Azure Storage task on a thread-pool thread and logs its failures through the given log
 * before rethrowing them. The generic overload reuses the non-generic wrapper to wait and log,
 * then reads the finished task's result.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuasaRo.Core.Common.Logging;
using Microsoft.WindowsAzure.Storage;

namespace QuasaRo.Core.Azure
{
    internal static class AzureStorageExtensions
    {
        /// <summary>
        /// The message factory is called only when an error is logged, once for each logged
        /// exception.
        /// </summary>
        public static async Task ExecuteWithLoggingAsync(this Task storageOperation, ILog log, Func<string> errorMessage, CancellationToken cancellationToken)
        {
            await Task.Run(() =>
            {
                try
                {
                    // Wait blocks a pool thread, and a fault arrives wrapped in an
                    // AggregateException; cancelling the token ends the wait with an
                    // OperationCanceledException, which the last catch logs.
                    storageOperation.Wait(cancellationToken);
                }
                catch (AggregateException ae)
                {
                    // Several inner exceptions are each logged and the whole aggregate is
                    // rethrown; a single one is logged and thrown unwrapped, so callers see the
                    // storage error itself.
                    if (ae.InnerExceptions.Count > 1)
                    {
                        log.Warn($"Multiple exceptions occured in storage: {ae.InnerExceptions.Count}");

                        foreach (var inner in ae.InnerExceptions)
                        {
                            log.Error(errorMessage(), inner);
                        }
                    }
                    else
                    {
                        var first = ae.InnerExceptions.First();

                        log.Error(errorMessage(), first);

                        throw first;
                    }

                    throw;
                }
                catch (StorageException se)
                {
                    log.Error(errorMessage(), se);

                    throw;
                }
                catch (Exception e)
                {
                    log.Error($"Storage did not return a Storage {Environment.NewLine}{errorMessage()}", e);

                    throw;
                }
            }, cancellationToken);
        }

        public static async Task<T> ExecuteWithLoggingAsync<T>(this Task<T> storageOperation, ILog log, Func<string> errorMessage, CancellationToken cancellationToken)
        {
            // Returning here means Wait finished without throwing, so the task ran to completion.
            await ((Task)storageOperation).ExecuteWithLoggingAsync(log, errorMessage, cancellationToken);

            if (storageOperation.IsCompleted)
            {
                // Result does not block because the task has already finished.
                return storageOperation.Result;
            }

            if (storageOperation.IsFaulted)
            {
                if (storageOperation.Exception != null)
                {
                    log.Error("An Azure Storage operation resulted in a fault (.IsFaulted)!", storageOperation.Exception);

                    throw new QuasaRoCoreException("An Azure Storage operation resulted in a fault (.IsFaulted)!", storageOperation.Exception);
                }

                log.Error("An Azure Storage operation resulted in a fault (.IsFaulted)!");

                throw new QuasaRoCoreException("An Azure Storage operation resulted in a fault (.IsFaulted)!");
            }

            return default(T);
        }
    }
}
