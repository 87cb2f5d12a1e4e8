/*
 * Retries an operation at a fixed delay until it reports completion or a maximum run time passes.
 * Failed attempts are logged at debug level, and timing out logs an error and throws.
 */
using System;
using System.Threading;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.Core.Azure
{
    public static class AzureHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AzureHelper));

        public static readonly TimeSpan DefaultDelayTime = TimeSpan.FromSeconds(0.5);
        public static readonly TimeSpan DefaultMaxRunTime = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Treats the action as complete as soon as it returns without throwing, so every exception
        /// leads to another attempt.
        /// </summary>
        public static void TryOperation(Action action, TimeSpan? delayTime = null, TimeSpan? maxRunTime = null)
        {
            TryOperation(status =>
            {
                action();
                status.Completed = true;
            }, delayTime, maxRunTime);
        }

        public static void TryOperation(Action<OperationStatus> action, TimeSpan? delayTime = null, TimeSpan? maxRunTime = null)
        {
            delayTime = delayTime ?? DefaultDelayTime;
            maxRunTime = maxRunTime ?? DefaultMaxRunTime;

            var status = new OperationStatus();
            // The deadline uses local wall-clock time. Each pass sleeps first, so even the first
            // attempt waits delayTime, and then gives up once the deadline is past. With the 0.5 s
            // and 2 min defaults that allows roughly 240 attempts.
            var timeOut = DateTime.Now.Add(maxRunTime.Value);

            do
            {
                Thread.Sleep(delayTime.Value);
                if (DateTime.Now > timeOut)
                {
                    var msg = $"Unable to start the operation within the maximum time allowed: '{maxRunTime.Value:g}'";
                    Log.Error(msg);
                    throw new QuasaRoCoreException(msg);
                }
                try
                {
                    action(status);
                }
                catch (Exception ex)
                {
                    // An exception thrown after the action has set Completed is rethrown rather
                    // than retried.
                    if (status.Completed)
                    {
                        throw;
                    }
                    Log.Debug("Unable to start the operation.", ex);
                }
            } while (!status.Completed);
        }
    }

    public class OperationStatus
    {
        public bool Completed { get; set; } = false;
    }
}
