using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using QuasaRo.Core.Azure;
using QuasaRo.Core.Common.Logging;
using Microsoft.WindowsAzure.Storage.Blob;

namespace QuasaRo.Core.Azure
{
    /// <summary>
    /// Handles transfers from one Azure storage blob to another Azure storage blob.
    /// </summary>
    public class AzureStorageToStorage
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AzureStorageToStorage));

        private readonly StorageParameters _storageParameters;

        /// <summary>
        /// Default delay time is 2 seconds.
        /// </summary>
        public static readonly TimeSpan DefaultDelayTime = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Default 7 days delay before throwing a time-out exception.
        /// </summary>
        public static readonly TimeSpan DefaultMaxRunTime = TimeSpan.FromDays(7);

        /// <summary>
        /// Create an instance of the Azure storage to storage, where the generic container options are
        /// filled out with sensible defaults.
        /// </summary>
        public AzureStorageToStorage()
        {
            _storageParameters = new StorageParameters(Log, null);
        }

        /// <summary>
        /// Copy the content of the <paramref name="sourceUri"/> into the <paramref name="targetBlob"/>.
        /// </summary>
        /// <param name="targetBlob">The blob to copy the image to.</param>
        /// <param name="sourceUri">The source uri to copy the image from.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="delayTime">The time to start checking the copy progress.</param>
        /// <param name="maxRunTime">The maximum run time for one single file.</param>
        /// <returns>The <see cref="Task"/></returns>
        public async Task CopyFromAsync(CloudBlob targetBlob, Uri sourceUri, CancellationToken cancellationToken, TimeSpan? delayTime = null, TimeSpan? maxRunTime = null)
        {
            // Null arguments fall back to polling every two seconds and to a seven-day limit.
            delayTime = delayTime ?? DefaultDelayTime;
            maxRunTime = maxRunTime ?? DefaultMaxRunTime;

            // Started before the copy request, so logged times include starting the copy.
            var stopwatch = Stopwatch.StartNew();

            // The .StartCopyAsync will return when the copy operation has started, not ended. We need to 
            // poll for the status of this operation.
            await targetBlob.StartCopyAsync(sourceUri, sourceAccessCondition: null, destAccessCondition: null, options: _storageParameters.BlobRequestOptions, operationContext: _storageParameters.OperationContext, cancellationToken: cancellationToken)
                .ExecuteWithLoggingAsync(Log, () => $"Unable to start copy from the source '{sourceUri.AbsoluteUri}' using the destination '{targetBlob.Uri.AbsoluteUri}'.", cancellationToken: cancellationToken);

            // The limit starts only after the copy has started. Cancelling the token also
            // completes this task, so the loop stops after the current pass.
            var maxRunTimeTask = Task.Run(() => Task.Delay(maxRunTime.Value, cancellationToken), cancellationToken);

            string error;

            do
            {
                // Each pass waits delayTime and then asks for fresh attributes, which carry
                // CopyState. WhenAny lets the limit cut the wait short; a finished fetch is then
                // awaited so that its faults are rethrown.
                var pollTask = Task.Delay(delayTime.Value, cancellationToken).ContinueWith((t) => targetBlob.FetchAttributesAsync(accessCondition: null, options: _storageParameters.BlobRequestOptions, operationContext: _storageParameters.OperationContext, cancellationToken: cancellationToken).ExecuteWithLoggingAsync(Log, () => $"Unable to fetch blob attributes for '{targetBlob.Uri.AbsoluteUri}'.", cancellationToken: cancellationToken), cancellationToken).Unwrap();
                await Task.WhenAny(pollTask, maxRunTimeTask);
                if (!pollTask.IsCompleted)
                {
                    continue;
                }

                await pollTask;
                // Reset on every pass, so only the state read in this pass can cause a throw.
                error = null;

                switch (targetBlob.CopyState.Status)
                {
                case CopyStatus.Success:
                    stopwatch.Stop();
                    Log.Info($"Copied from '{sourceUri}' to '{targetBlob.Uri}' in '{stopwatch.Elapsed:g}'.");
                    return;
                // Not final yet, so polling continues.
                case CopyStatus.Pending:
                    Log.Verbose($"Working on copying '{sourceUri}' to '{targetBlob.Uri}'. Bytes copied '{targetBlob.CopyState.BytesCopied}' in time '{stopwatch.Elapsed:g}'");
                    break;
                case CopyStatus.Aborted:
                    stopwatch.Stop();
                    error = $"Aborted copy from '{sourceUri}' to '{targetBlob.Uri}' at time '{stopwatch.Elapsed:g}'.";
                    break;
                case CopyStatus.Failed:
                    stopwatch.Stop();
                    error = $"Failure in copy from '{sourceUri}' to '{targetBlob.Uri}' at time '{stopwatch.Elapsed:g}'.";
                    break;
                case CopyStatus.Invalid:
                    stopwatch.Stop();
                    error = $"Invalid state in copy from '{sourceUri}' to '{targetBlob.Uri}' at time '{stopwatch.Elapsed:g}'.";
                    break;
                // An unknown status throws ArgumentOutOfRangeException, unlike the known failed
                // states.
                default:
                    error = $"Invalid CopyState '{targetBlob.CopyState.Status}' from server.";
                    Log.Error(error);
                    throw new ArgumentOutOfRangeException(error);
                }

                // Aborted, Failed and Invalid are final, so there is nothing left to wait for.
                if (!string.IsNullOrEmpty(error))
                {
                    Log.Error(error);
                    throw new QuasaRoCoreException(error);
                }
            } while (!maxRunTimeTask.IsCompleted);

            // Reached only when the limit ran out without a final state.
            error = $"Unable to finish the copy from '{sourceUri}' operation to '{targetBlob.Uri}' within the maximum time allowed: '{maxRunTime.Value:g}'";
            Log.Error(error);
            throw new QuasaRoCoreException(error);
        }

        /// <summary>
        /// Copy the content of the <paramref name="sourceUri"/> into the <paramref name="targetBlob"/>.
        /// </summary>
        /// <param name="targetBlob">The blob to copy the image to.</param>
        /// <param name="sourceUri">The source uri to copy the image from.</param>
        /// <param name="delayTime">The time to start checking the copy progress.</param>
        /// <param name="maxRunTime">The maximum run time for one single file.</param>
        public void CopyFrom(CloudBlob targetBlob, Uri sourceUri, TimeSpan? delayTime = null, TimeSpan? maxRunTime = null)
        {
            delayTime = delayTime ?? DefaultDelayTime;
            maxRunTime = maxRunTime ?? DefaultMaxRunTime;

            var stopwatch = Stopwatch.StartNew();

            // The .StartCopy will return when the copy operation has started, not ended. We need to 
            // poll for the status of this operation.
            targetBlob.StartCopy(sourceUri, options: _storageParameters.BlobRequestOptions, operationContext: _storageParameters.OperationContext);

            AzureHelper.TryOperation(status =>
            {
                // The local CopyState changes only on a fetch, so attributes are fetched on each
                // call before CopyState is read.
                targetBlob.FetchAttributes(options: _storageParameters.BlobRequestOptions, operationContext: _storageParameters.OperationContext);
                string error = null;

                switch (targetBlob.CopyState.Status)
                {
                case CopyStatus.Success:
                    stopwatch.Stop();
                    Log.Info($"Copied from '{sourceUri}' to '{targetBlob.Uri}' in '{stopwatch.Elapsed:g}'.");
                    // This callback returns nothing, so success is reported only through
                    // status.Completed.
                    status.Completed = true;
                    break;
                case CopyStatus.Pending:
                    Log.Verbose($"Working on copying '{sourceUri}' to '{targetBlob.Uri}'. Bytes copied '{targetBlob.CopyState.BytesCopied}' in time '{stopwatch.Elapsed:g}'");
                    break;
                case CopyStatus.Aborted:
                    stopwatch.Stop();
                    error = $"Aborted copy from '{sourceUri}' to '{targetBlob.Uri}' at time '{stopwatch.Elapsed:g}'.";
                    break;
                case CopyStatus.Failed:
                    stopwatch.Stop();
                    error = $"Failure in copy from '{sourceUri}' to '{targetBlob.Uri}' at time '{stopwatch.Elapsed:g}'.";
                    break;
                case CopyStatus.Invalid:
                    stopwatch.Stop();
                    error = $"Invalid state in copy from '{sourceUri}' to '{targetBlob.Uri}' at time '{stopwatch.Elapsed:g}'.";
                    break;
                default:
                    error = $"Invalid CopyState '{targetBlob.CopyState.Status}' from server.";
                    Log.Error(error);
                    throw new ArgumentOutOfRangeException(error);
                }

                if (!string.IsNullOrEmpty(error))
                {
                    Log.Error(error);
                    // Set before the throw, as on success, because these states are final and will
                    // not change on a later poll.
                    status.Completed = true;
                    throw new QuasaRoCoreException(error);
                }
            }, delayTime, maxRunTime);
        }
    }
}
