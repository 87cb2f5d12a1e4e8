/*
 * Serves one Azure block blob as media content. The constructor fetches the blob's attributes once
 * to fix its length. Every stream request opens the whole blob from the start, ignoring the offset
 * and length handed to the generator.
 */
using System;
using QuasaRo.Core.Common.Logging;
using Microsoft.WindowsAzure.Storage.Blob;

namespace QuasaRo.Core.Azure
{
    public sealed class AzureMediaBlobContentSource : AzureMediaContentSource, IAzureBlobMediaContentSource
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AzureMediaBlobContentSource));
        private Uri _readableSource;

        public CloudBlockBlob Blob { get; }

        public override Uri ReadableSource
        {
            get
            {
                // The read-only URI is built on first access and reused afterwards.
                if (_readableSource == null)
                {
                    _readableSource = BlobReadHelper.GetReadOnlyUri(Blob);
                }

                return _readableSource;
            }
        }

        public AzureMediaBlobContentSource(CloudBlockBlob blob, bool optimizeForwardReadOnly)
        {
            this.Blob = blob;
            blob.FetchAttributes();

            InnerLength = blob.Properties.Length;

            StreamGenerator = (offset, length) =>
            {
                Log.Verbose("Reading the file '" + blob.Name + "' as a stream!");

                try
                {

                    // Forward-only reads go through BlobReadHelper. Otherwise OpenRead uses the
                    // request options and operation context from StorageParameters, and the
                    // position is reset to 0.
                    if (optimizeForwardReadOnly)
                    {
                        var helper = new BlobReadHelper(Blob);
                        return helper.OpenForwardReadonlyStream();
                    }

                    var parameters = new StorageParameters(Log);

                    var stream = Blob.OpenRead(options: parameters.BlobRequestOptions, operationContext: parameters.OperationContext);
                    stream.Position = 0;
                    return stream;
                }
                catch (Exception ex)
                {
                    // Failures are logged with the blob name and rethrown unchanged.
                    Log.Error("Unable to read the blob stream for '" + Blob.Name + "'!", ex);
                    throw;
                }
            };
        }
    }
}
