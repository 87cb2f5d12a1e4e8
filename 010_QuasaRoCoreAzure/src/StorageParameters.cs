using System;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.RetryPolicies;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.Core.Azure
{
    /// <summary>
    /// Request options and operation context for blob calls: retries with back-off, and retries
    /// and failed requests are written to the given log.
    /// </summary>
    public class StorageParameters
    {
        public BlobRequestOptions BlobRequestOptions { get; }
        public OperationContext OperationContext { get; }

        public StorageParameters(ILog log, BlobRequestOptions blobRequestOptions = null)
        {
            BlobRequestOptions = blobRequestOptions ?? new BlobRequestOptions { RetryPolicy = new ExponentialRetry(TimeSpan.FromSeconds(2), 3) };
            OperationContext = new OperationContext();
            OperationContext.Retrying += (sender, e) => log.Warn($"Retrying storage request {e.Request?.RequestUri}: {e.RequestInformation?.HttpStatusMessage}");
            OperationContext.RequestCompleted += (sender, e) =>
            {
                if (e.RequestInformation?.Exception != null)
                {
                    log.Debug($"Storage request {e.Request?.RequestUri} failed with {e.RequestInformation.HttpStatusCode}");
                }
            };
        }
    }
}
