using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Lib.IO;

namespace QuasaRo.Core.Azure
{
    /// <summary>
    /// One blob container of the storage account. The account comes from the connection string
    /// named AzureStorageConnectionStringName (connection strings or CUSTOMCONNSTR_ variables), so
    /// it can point at any endpoint; other accounts are given by their credentials.
    /// </summary>
    public class AzureStorageBlob : IAzureStorageBlob
    {
        public const string AzureStorageConnectionStringName = "AzureStorage";

        private static readonly ILog Log = LogManager.GetLogger(typeof(AzureStorageBlob));

        /// <summary>
        /// Uploads go to the service in blocks of this size.
        /// </summary>
        private const int BlockSize = 4 * 1024 * 1024;

        private readonly CloudBlobContainer _container;
        private bool _containerEnsured;

        public AzureStorageBlob(string containerName)
            : this(containerName, CloudStorageAccount.Parse(GetDefaultConnectionString()))
        {
        }

        /// <summary>
        /// Credentials of the default account reach it at its configured endpoint; any other
        /// account is reached at its public https endpoint.
        /// </summary>
        public AzureStorageBlob(string containerName, StorageCredentials storageCredentials)
            : this(containerName, GetAccount(storageCredentials))
        {
        }

        public AzureStorageBlob(string containerName, CloudStorageAccount account)
        {
            StorageUtil.ValidateContainerName(containerName);
            _container = account.CreateCloudBlobClient().GetContainerReference(containerName);
        }

        public static string GetDefaultConnectionString()
        {
            var connectionString = ConnectionStringUtil.GetConnectionString(AzureStorageConnectionStringName);
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ConfigurationErrorsException("Missing connection string " + AzureStorageConnectionStringName + " for the Azure storage account");
            }
            return connectionString;
        }

        public static StorageCredentials DefaultStorageCredentials => CloudStorageAccount.Parse(GetDefaultConnectionString()).Credentials;

        private static CloudStorageAccount GetAccount(StorageCredentials storageCredentials)
        {
            var connectionString = ConnectionStringUtil.GetConnectionString(AzureStorageConnectionStringName);
            if (!string.IsNullOrWhiteSpace(connectionString))
            {
                var defaultAccount = CloudStorageAccount.Parse(connectionString);
                if (defaultAccount.Credentials.AccountName == storageCredentials.AccountName)
                {
                    return new CloudStorageAccount(storageCredentials, defaultAccount.BlobStorageUri, defaultAccount.QueueStorageUri, defaultAccount.TableStorageUri, defaultAccount.FileStorageUri);
                }
            }
            return new CloudStorageAccount(storageCredentials, true);
        }

        public CancellationToken DefaultCancellationToken => CancellationToken.None;

        public StorageParameters StorageParameters => new StorageParameters(Log);

        private CloudBlockBlob GetBlob(string blobName) => _container.GetBlockBlobReference(blobName);

        public async Task DeleteBlobAsync(string blobName, CancellationToken cancellationToken)
        {
            var p = StorageParameters;
            await GetBlob(blobName).DeleteIfExistsAsync(DeleteSnapshotsOption.IncludeSnapshots, null, p.BlobRequestOptions, p.OperationContext, cancellationToken)
                .ExecuteWithLoggingAsync(Log, () => $"Unable to delete the blob '{blobName}'.", cancellationToken);
        }

        public void DeleteBlob(string blobName)
        {
            var p = StorageParameters;
            GetBlob(blobName).DeleteIfExists(DeleteSnapshotsOption.IncludeSnapshots, null, p.BlobRequestOptions, p.OperationContext);
        }

        public Task<bool> BlobExistsAsync(string blobName, CancellationToken cancellationToken)
        {
            var p = StorageParameters;
            return GetBlob(blobName).ExistsAsync(p.BlobRequestOptions, p.OperationContext, cancellationToken);
        }

        public bool BlobExists(string blobName)
        {
            var p = StorageParameters;
            return GetBlob(blobName).Exists(p.BlobRequestOptions, p.OperationContext);
        }

        public async Task UploadFromStreamAsync(string blobName, Task<Stream> streamTask, CancellationToken cancellationToken, string contentType)
        {
            using (var stream = await streamTask)
            {
                await UploadFromStreamAsync(blobName, stream, cancellationToken, contentType);
            }
        }

        /// <summary>
        /// Replaces the blob; returns its URI.
        /// </summary>
        public async Task<string> UploadFromStreamAsync(string blobName, Stream stream, CancellationToken cancellationToken, string contentType)
        {
            await EnsureContainerExistsAsync(cancellationToken);
            var blob = GetBlob(blobName);
            blob.Properties.ContentType = contentType;
            var p = StorageParameters;
            await blob.UploadFromStreamAsync(stream, null, p.BlobRequestOptions, p.OperationContext, cancellationToken)
                .ExecuteWithLoggingAsync(Log, () => $"Unable to upload the blob '{blobName}'.", cancellationToken);
            return blob.Uri.AbsoluteUri;
        }

        public string UploadFromStream(string blobName, Stream stream, string contentType)
        {
            EnsureContainerExists();
            var blob = GetBlob(blobName);
            blob.Properties.ContentType = contentType;
            var p = StorageParameters;
            blob.UploadFromStream(stream, null, p.BlobRequestOptions, p.OperationContext);
            return blob.Uri.AbsoluteUri;
        }

        public AzureMediaBlobContentSource ReadBlob(string blobName, bool optimizeForwardReadOnly = false)
        {
            return new AzureMediaBlobContentSource(GetBlob(blobName), optimizeForwardReadOnly);
        }

        /// <summary>
        /// A length of 0 reads to the end; a range past the end of the blob throws. The range is
        /// fetched when the stream is first asked for.
        /// </summary>
        public AzureMediaContentSource GetBlobRange(string blobName, long? offset = 0, long? length = 0, SasBlobHeaders sasBlobHeaders = null, bool optimizeForwardReadOnly = false, bool allowExternalUriRanges = false)
        {
            var blob = GetBlob(blobName);
            var p = StorageParameters;
            blob.FetchAttributes(null, p.BlobRequestOptions, p.OperationContext);
            var totalLength = blob.Properties.Length;
            var range = new Range(offset ?? 0, length ?? 0).ValidateRange(totalLength);
            var rangeLength = range.Length == 0 ? totalLength - range.Offset : range.Length;

            Uri readableUri = null;
            if (allowExternalUriRanges)
            {
                readableUri = sasBlobHeaders == null
                    ? BlobReadHelper.GetReadOnlyUri(blob)
                    : blob.GetSharedAccessSignatureUri(SharedAccessBlobPermissions.Read, null, sasBlobHeaders.ToSharedAccessBlobHeaders());
            }

            return new AzureMediaContentSource(readableUri, (o, l) =>
            {
                if (optimizeForwardReadOnly)
                {
                    return new PartialStream(new BlobReadHelper(blob).OpenForwardReadonlyStream(), o, l);
                }
                var ms = new MemoryStream();
                if (l > 0)
                {
                    var parameters = StorageParameters;
                    blob.DownloadRangeToStream(ms, o, l, null, parameters.BlobRequestOptions, parameters.OperationContext);
                }
                ms.Position = 0;
                return ms;
            }, totalLength, range.Offset, rangeLength);
        }

        public Task AppendBlobAsync(UploadContentId uploadFileId, Stream content, CancellationToken cancellationToken)
        {
            return Task.Run(() => AppendBlob(uploadFileId, content), cancellationToken);
        }

        /// <summary>
        /// Adds the content as new blocks after the blob's committed blocks, creating the blob
        /// when it is missing, and keeps its metadata. A seekable stream is put back where it
        /// was, so the same content can be read again.
        /// </summary>
        public void AppendBlob(UploadContentId uploadFileId, Stream content)
        {
            EnsureContainerExists();
            var blob = GetBlob(uploadFileId.ToString());
            var p = StorageParameters;
            var blockIds = new List<string>();
            if (blob.Exists(p.BlobRequestOptions, p.OperationContext))
            {
                blob.FetchAttributes(null, p.BlobRequestOptions, p.OperationContext);
                blockIds.AddRange(blob.DownloadBlockList(BlockListingFilter.Committed, null, p.BlobRequestOptions, p.OperationContext).Select(b => b.Name));
            }

            var start = content.CanSeek ? content.Position : 0;
            var buffer = new byte[BlockSize];
            int read;
            while ((read = ReadBlock(content, buffer)) > 0)
            {
                var blockId = Convert.ToBase64String(Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("N")));
                using (var block = new MemoryStream(buffer, 0, read))
                {
                    blob.PutBlock(blockId, block, null, null, p.BlobRequestOptions, p.OperationContext);
                }
                blockIds.Add(blockId);
            }
            blob.PutBlockList(blockIds, null, p.BlobRequestOptions, p.OperationContext);

            if (content.CanSeek)
            {
                content.Position = start;
            }
        }

        private static int ReadBlock(Stream stream, byte[] buffer)
        {
            int total = 0, read;
            while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
            {
                total += read;
            }
            return total;
        }

        public async Task CopyFromAsync(string blobName, Uri sourceUri, CancellationToken cancellationToken)
        {
            await EnsureContainerExistsAsync(cancellationToken);
            await new AzureStorageToStorage().CopyFromAsync(GetBlob(blobName), sourceUri, cancellationToken);
        }

        public void CopyFrom(string blobName, Uri sourceUri)
        {
            EnsureContainerExists();
            new AzureStorageToStorage().CopyFrom(GetBlob(blobName), sourceUri);
        }

        [Obsolete("Use SetMetadataValueAsync instead")]
        public Task AddMetadataAsync(string blobName, string key, string value, CancellationToken cancellationToken) => SetMetadataValueAsync(blobName, key, value, cancellationToken);

        [Obsolete("Use SetMetadataValue instead")]
        public void AddMetadata(string blobName, string key, string value) => SetMetadataValue(blobName, key, value);

        public async Task SetMetadataValueAsync(string blobName, string key, string value, CancellationToken cancellationToken)
        {
            var blob = GetBlob(blobName);
            var p = StorageParameters;
            await blob.FetchAttributesAsync(null, p.BlobRequestOptions, p.OperationContext, cancellationToken);
            blob.Metadata[key] = value;
            await blob.SetMetadataAsync(null, p.BlobRequestOptions, p.OperationContext, cancellationToken);
        }

        public void SetMetadataValue(string blobName, string key, string value)
        {
            var blob = GetBlob(blobName);
            var p = StorageParameters;
            blob.FetchAttributes(null, p.BlobRequestOptions, p.OperationContext);
            blob.Metadata[key] = value;
            blob.SetMetadata(null, p.BlobRequestOptions, p.OperationContext);
        }

        public void SetMetadataValue(string blobName, string key, bool value) => SetMetadataValue(blobName, key, value.ToString());

        public string GetMetadataValue(string blobName, string key, string defaultValue)
        {
            var blob = GetBlob(blobName);
            var p = StorageParameters;
            blob.FetchAttributes(null, p.BlobRequestOptions, p.OperationContext);
            return blob.Metadata.TryGetValue(key, out var value) ? value : defaultValue;
        }

        public bool GetMetadataValue(string blobName, string key, bool defaultValue) => GetMetadataValue(blobName, key, null).ConvertToBool(defaultValue);

        /// <summary>
        /// Every blob in the container, each URI with a container SAS of the given permissions.
        /// </summary>
        public async Task<IList<Uri>> GetAllFilesAsync(CancellationToken cancellationToken, SasBlobPermissions sasBlobPermissions = SasBlobPermissions.Read, TimeSpan? timeUntilExpiry = null)
        {
            var uris = new List<Uri>();
            var p = StorageParameters;
            BlobContinuationToken token = null;
            do
            {
                var segment = await _container.ListBlobsSegmentedAsync(null, true, BlobListingDetails.None, null, token, p.BlobRequestOptions, p.OperationContext, cancellationToken);
                uris.AddRange(segment.Results.Select(b => _container.GetSharedAccessSignatureUri(b.Uri, (SharedAccessBlobPermissions)sasBlobPermissions, timeUntilExpiry)));
                token = segment.ContinuationToken;
            } while (token != null);
            return uris;
        }

        public IList<Uri> GetAllFiles(SasBlobPermissions sasBlobPermissions = SasBlobPermissions.Read, TimeSpan? timeUntilExpiry = null)
        {
            return GetAllFilesAsync(DefaultCancellationToken, sasBlobPermissions, timeUntilExpiry).GetAwaiter().GetResult();
        }

        public async Task<IBlobInfo> GetInfoIfBlobExistsAsync(Uri sasUri, CancellationToken cancellationToken)
        {
            var blob = new CloudBlockBlob(sasUri);
            var p = StorageParameters;
            if (!await blob.ExistsAsync(p.BlobRequestOptions, p.OperationContext, cancellationToken))
            {
                return null;
            }
            return new BlobInfo(blob.Name, blob.Properties.LastModified);
        }

        public IBlobInfo GetInfoIfBlobExists(Uri sasUri) => GetInfoIfBlobExistsAsync(sasUri, DefaultCancellationToken).GetAwaiter().GetResult();

        public Task<bool> ContainerExistsAsync(CancellationToken cancellationToken)
        {
            var p = StorageParameters;
            return _container.ExistsAsync(p.BlobRequestOptions, p.OperationContext, cancellationToken);
        }

        public async Task<CloudBlobContainer> CreateContainerIfMissingAsync(CancellationToken cancellationToken)
        {
            var p = StorageParameters;
            await _container.CreateIfNotExistsAsync(BlobContainerPublicAccessType.Off, p.BlobRequestOptions, p.OperationContext, cancellationToken);
            return _container;
        }

        public CloudBlobContainer CreateContainerIfMissing()
        {
            var p = StorageParameters;
            _container.CreateIfNotExists(BlobContainerPublicAccessType.Off, p.BlobRequestOptions, p.OperationContext);
            return _container;
        }

        /// <summary>
        /// Writes create the container when missing; it is looked up once per instance.
        /// </summary>
        public async Task EnsureContainerExistsAsync(CancellationToken cancellationToken)
        {
            if (!_containerEnsured)
            {
                await CreateContainerIfMissingAsync(cancellationToken);
                _containerEnsured = true;
            }
        }

        public void EnsureContainerExists()
        {
            if (!_containerEnsured)
            {
                CreateContainerIfMissing();
                _containerEnsured = true;
            }
        }

        public bool ContainerExists()
        {
            var p = StorageParameters;
            return _container.Exists(p.BlobRequestOptions, p.OperationContext);
        }

        public long GetBlobSize(string blobName)
        {
            var blob = GetBlob(blobName);
            var p = StorageParameters;
            blob.FetchAttributes(null, p.BlobRequestOptions, p.OperationContext);
            return blob.Properties.Length;
        }

        /// <summary>
        /// The whole blob from the local content cache, downloading it there first; null when the
        /// cache is off or cannot take it.
        /// </summary>
        public IMediaContentSource ReadOrDownloadCachedBlob(string blobName, DbMediaContentReference reference)
        {
            var cache = LocalContentCache.Instance;
            if (!cache.Enabled)
            {
                return null;
            }
            var source = cache.GetContentSource(reference, 0, 0);
            if (source != null)
            {
                return source;
            }
            var p = StorageParameters;
            if (!cache.Add(reference.MediaContentReferenceId, stream => GetBlob(blobName).DownloadToStream(stream, null, p.BlobRequestOptions, p.OperationContext)))
            {
                return null;
            }
            return cache.GetContentSource(reference, 0, 0);
        }

        /// <summary>
        /// A read-only URI of the blob, valid for tokenDuration minutes.
        /// </summary>
        public Uri GetBlobWithSasUri(string blobName, int tokenDuration)
        {
            return GetBlob(blobName).GetSharedAccessSignatureUri(SharedAccessBlobPermissions.Read, TimeSpan.FromMinutes(tokenDuration));
        }

        private class BlobInfo : IBlobInfo
        {
            public BlobInfo(string name, DateTimeOffset? lastModified)
            {
                Name = name;
                LastModified = lastModified;
            }

            public string Name { get; }
            public DateTimeOffset? LastModified { get; }
        }
    }
}
