using System;
using System.IO;
using Microsoft.WindowsAzure.Storage.Blob;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.Core.Azure
{
    /// <summary>
    /// Read access to one block blob: a stream for reading it from start to end, and a short-lived
    /// read-only URI of it.
    /// </summary>
    public class BlobReadHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(BlobReadHelper));

        /// <summary>
        /// Forward reads fetch this much per request instead of the default 4 MB.
        /// </summary>
        private const int ForwardReadSize = 16 * 1024 * 1024;

        private readonly CloudBlockBlob _blob;

        public BlobReadHelper(CloudBlockBlob blob)
        {
            _blob = blob ?? throw new ArgumentNullException(nameof(blob));
        }

        public Stream OpenForwardReadonlyStream()
        {
            var parameters = new StorageParameters(Log);
            parameters.BlobRequestOptions.DisableContentMD5Validation = true;
            _blob.StreamMinimumReadSizeInBytes = ForwardReadSize;
            return _blob.OpenRead(options: parameters.BlobRequestOptions, operationContext: parameters.OperationContext);
        }

        public static Uri GetReadOnlyUri(CloudBlockBlob blob)
        {
            return blob.GetSharedAccessSignatureUri(SharedAccessBlobPermissions.Read);
        }
    }
}
