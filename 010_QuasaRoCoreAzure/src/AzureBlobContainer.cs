/*
 * Wraps one Azure blob container client behind IBlobContainer, turning each call into the matching
 * Azure SDK call and unwrapping the response value where there is one. The container is neither
 * created nor checked on construction, so callers use ExistsAsync and CreateAsync first as needed.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using QuasaRo.Abstractions;
using QuasaRo.Core.Lib.IO;
using System;
using System.Threading.Tasks;

namespace QuasaRo.Core.Azure
{
    public class AzureBlobContainer : IBlobContainer
    {
        private readonly BlobContainerClient _client;

        public AzureBlobContainer(BlobContainerClient client)
        {
            _client = client;
        }

        public async Task<bool> ExistsAsync()
        {
            var response = await _client.ExistsAsync();
            return response.Value;
        }

        public async Task CreateAsync()
        {
            await _client.CreateAsync();
        }

        public async Task DeleteAsync()
        {
            await _client.DeleteAsync();
        }

        /// <summary>
        /// Creates the append blob on first use, then appends the data in order, in chunks no
        /// larger than the client's AppendBlobMaxAppendBlockBytes. With a limit of 4 and 10 bytes
        /// of data the chunks are 4, 4 and 2. Empty data still creates the blob but appends
        /// nothing.
        /// </summary>
        public async Task AppendAsync(string fileName, byte[] data)
        {
            var client = _client.GetAppendBlobClient(fileName);
            await client.CreateIfNotExistsAsync();

            var pos = 0;
            var maxBlockSize = client.AppendBlobMaxAppendBlockBytes;
            using (var stream = new System.IO.MemoryStream(data))
            {
                while (pos < data.Length)
                {
                    var chunkSize = Math.Min(maxBlockSize, data.Length - pos);
                    var partialStream = new PartialStream(stream, pos, chunkSize);
                    await client.AppendBlockAsync(partialStream);
                    pos += chunkSize;
                }
            }
        }

        public async Task<byte[]> ReadAllAsync(string fileName)
        {
            var client = _client.GetBlobClient(fileName);
            var response = await client.DownloadContentAsync();
            var content = response.Value;
            return content.Content.ToArray();
        }

        public async Task DeleteAsync(string fileName)
        {
            var client = _client.GetBlobClient(fileName);
            // Snapshots are removed along with the blob.
            await client.DeleteAsync(DeleteSnapshotsOption.IncludeSnapshots);
        }

    }
}
