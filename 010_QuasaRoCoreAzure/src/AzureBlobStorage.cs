/*
 * Hands out IBlobContainer wrappers from one BlobServiceClient built from the default storage
 * connection string. Each container name is validated first, and no container is created or
 * checked.
 */
using Azure.Storage.Blobs;
using QuasaRo.Abstractions;


namespace QuasaRo.Core.Azure
{
    public class AzureBlobStorage : IBlobStorage
    {
        private readonly BlobServiceClient _blobServiceClient;

        public AzureBlobStorage()
        {
            _blobServiceClient = new BlobServiceClient(AzureStorageBlob.GetDefaultConnectionString());
        }

        public IBlobContainer GetBlobContainer(string containerName)
        {
            StorageUtil.ValidateContainerName(containerName);

            return new AzureBlobContainer(_blobServiceClient.GetBlobContainerClient(containerName));
        }
    }
}
