using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ionic.Zip;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Platform;

namespace QuasaRo.Core.Azure
{
    /// <summary>
    /// Zip archives of media content kept as blobs in their own container.
    /// </summary>
    public class AzureZipDownload : IZipDownload
    {
        public const string ContainerName = "quasarozip";
        private static readonly ILog Log = LogManager.GetLogger(typeof(AzureZipDownload));

        private readonly Lazy<IAzureStorageBlob> _storageLazy;

        public AzureZipDownload()
        {
            _storageLazy = new Lazy<IAzureStorageBlob>(() => new AzureStorageBlob(ContainerName));
        }

        public AzureZipDownload(IAzureStorageBlob azureStorageBlob)
        {
            _storageLazy = new Lazy<IAzureStorageBlob>(() => azureStorageBlob);
        }

        private IAzureStorageBlob AzureStorageBlob => _storageLazy.Value;

        /// <summary>
        /// The archive is written to a temporary file and then uploaded; returns its key.
        /// </summary>
        public string MakeArchive(IList<MediaContentReference> references, int mediaFormatId)
        {
            var key = ZipDownloadHelper.MakeZipKey();
            var temp = Path.GetTempFileName();
            var streamsToClose = new List<Stream>();
            try
            {
                using (var zip = new ZipFile())
                {
                    ZipDownloadHelper.EnumerateContent(references, mediaFormatId, (content, filename) =>
                    {
                        var stream = content.ContentSource.GetStream();
                        streamsToClose.Add(stream);
                        zip.AddEntry(filename, stream);
                    });
                    zip.Save(temp);
                }
                AzureStorageBlob.EnsureContainerExists();
                using (var archive = File.OpenRead(temp))
                {
                    AzureStorageBlob.UploadFromStream(ZipDownloadHelper.MakeZipArchiveName(key), archive, "application/zip");
                }
            }
            finally
            {
                streamsToClose.ForEach(c => c.Close());
                File.Delete(temp);
            }
            return key;
        }

        public IMediaContentSource ReadArchive(string key, Range range)
        {
            var name = ZipDownloadHelper.MakeZipArchiveName(key);
            if (!AzureStorageBlob.BlobExists(name))
            {
                throw new FileNotFoundException("The archive with key " + key + " don't exist in blob storage.");
            }
            var source = AzureStorageBlob.GetBlobRange(name, range.Offset, range.Length);
            source.Name = name;
            return source;
        }

        /// <summary>
        /// Deletes the archives last modified before the deadline.
        /// </summary>
        public async Task RemoveItemsAsync(DateTime deadline, ICancellationToken cancellationToken)
        {
            if (!await AzureStorageBlob.ContainerExistsAsync(cancellationToken.ShutdownToken))
            {
                return;
            }
            var uris = await AzureStorageBlob.GetAllFilesAsync(cancellationToken.ShutdownToken);
            var infos = await Task.WhenAll(uris.Select(uri => AzureStorageBlob.GetInfoIfBlobExistsAsync(uri, cancellationToken.ShutdownToken)));
            foreach (var blob in infos.Where(i => i != null && i.Name.StartsWith(ZipDownloadHelper.ArchivePrefix) && i.LastModified < deadline))
            {
                cancellationToken.ThrowIfCancellationRequested();
                Log.Debug("Deleting archive: " + blob.Name);
                await AzureStorageBlob.DeleteBlobAsync(blob.Name, cancellationToken.ShutdownToken);
            }
        }
    }
}
