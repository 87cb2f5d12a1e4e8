using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using QuasaRo.Abstractions;
using QuasaRo.Core.Azure;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.Configuration;
using StructureMap;
using Xunit;

namespace QuasaRo.Tests.Platform
{
    /// <summary>
    /// The Azure blob media storage, made from its type name as the core makes storages, and the
    /// upload of the Azure platform provider, on Azurite.
    /// </summary>
    [Collection("Azurite")]
    public class AzureStorageTests
    {
        static readonly byte[] Content = Encoding.UTF8.GetBytes("0123456789abcdefghij");

        static IMediaStorage CreateStorage() =>
            (IMediaStorage)Activator.CreateInstance(Type.GetType("QuasaRo.Core.Azure.AzureBlobMediaStorage,QuasaRo.Core.Azure", true));

        static byte[] Read(MediaContent content)
        {
            using (var ms = new MemoryStream())
            {
                ((BinaryHttpMediaContent)content).ContentSource.GetStream().CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Stores the content as the core does: the reference takes the storage value the storage
        /// gave the content.
        /// </summary>
        static DbMediaContentReference Store(IMediaStorage storage, IMediaContentSource source)
        {
            var reference = new DbMediaContentReference { MediaContentReferenceId = Guid.NewGuid().ToString("N"), Name = "Photo.JPG", VersionId = 1 };
            var content = new BinaryHttpMediaContent(reference, source) { ContentType = "image/jpeg" };
            storage.StoreMedia(content);
            reference.MediaStorageValue = content.MediaStorageValue;
            return reference;
        }

        [Fact]
        public void Media_IsStoredReadWholeAndByRangeLinkedAndDeleted()
        {
            var storage = CreateStorage();
            var reference = Store(storage, new StreamedMediaContentSource(new MemoryStream(Content)));

            Assert.Equal(reference.MediaContentReferenceId + ".jpg", reference.MediaStorageValue);
            Assert.Equal(Content, Read(storage.ReadMediaContent(reference, MediaContentRequestParameters.Stream)));
            Assert.Equal(Content.Skip(5).Take(4), Read(storage.ReadMediaContent(reference, new MediaContentRequestParameters(offset: 5, length: 4))));
            Assert.Equal(Content.Skip(15), Read(storage.ReadMediaContent(reference, new MediaContentRequestParameters(offset: 15))));
            Assert.Throws<QuasaRo.Core.QuasaRoCoreException>(() => storage.ReadMediaContent(reference, new MediaContentRequestParameters(MediaContentRequestFormat.LocalStream, offset: 5)));

            var link = (ExternalMediaContent)storage.ReadMediaContent(reference, new MediaContentRequestParameters(MediaContentRequestFormat.UriWithSasToken, sasTokenDuration: 5));
            using (var client = new WebClient())
            {
                Assert.Equal(Content, client.DownloadData(link.RedirectUrl));
            }

            storage.RemoveMediaContent(reference);
            Assert.False(new AzureStorageBlob(AzureBlobMediaStorage.ContainerName).BlobExists(reference.MediaStorageValue));
        }

        [Fact]
        public void Upload_IsStagedMarkedAndCopiedIntoTheMediaStorage_AndOrphansRemoved()
        {
            var container = new Container();
            var provider = new AzureServerPlatformProvider();
            provider.Initialize(null, new NameValueCollection());
            provider.ConfigureDependencyContainer(container);
            var upload = container.GetInstance<IUpload>();

            var id = upload.Create(new MemoryStream(Content, 0, 10));
            upload.Append(new MemoryStream(Content, 10, 10), id);
            Assert.True(upload.Exists(id));
            Assert.Equal(StorageUploadHandleTypes.NotHandled, upload.GetStorageUploadHandleType(id));
            upload.SetStorageUploadHandleType(id, StorageUploadHandleTypes.HandledByAWorkerProcess);
            Assert.Equal(StorageUploadHandleTypes.HandledByAWorkerProcess, upload.GetStorageUploadHandleType(id));
            Assert.Equal(StorageUploadHandleTypes.DoesNotExist, upload.GetStorageUploadHandleType(new UploadContentId()));
            Assert.Throws<NotSupportedException>(() => upload.Read(id, "r", null, MediaContentRequestFormat.Stream));

            // the upload's blob source (what StoreMediaJob asks for; the Play and media-services storages need it)
            // carries a readable URI, so the storage copies it server-side
            var storage = CreateStorage();
            var reference = Store(storage, Assert.IsAssignableFrom<IAzureBlobMediaContentSource>(upload.Read(id, "r", null, MediaContentRequestFormat.All)));
            Assert.Equal(Content, Read(storage.ReadMediaContent(reference, MediaContentRequestParameters.Stream)));

            var orphan = upload.Create(new MemoryStream(Content));
            upload.RemoveOrphanedUploadsAsync(DateTime.UtcNow.AddMinutes(1), new List<UploadContentId> { id }, new CancellationTokenWrapper(CancellationToken.None)).Wait();
            Assert.True(upload.Exists(id));
            Assert.False(upload.Exists(orphan));
            storage.RemoveMediaContent(reference);
            upload.Delete(id);
        }

        [Fact]
        public void LocalCache_TakesTheUploadAsItsMediaContent_AndDropsTheLeastRecentlyReadWhenFull()
        {
            var folder = Path.Combine(Path.GetTempPath(), "quasaro-cache-" + Guid.NewGuid().ToString("N"));
            ApplicationSettings.Instance.AzureLocalCacheFolder = folder;
            ApplicationSettings.Instance.AzureLocalCacheSizeLimit = 30;
            LocalContentCache.Instance = null;
            try
            {
                var upload = new UploadAzure();
                var storage = CreateStorage();
                var first = new DbMediaContentReference { MediaContentReferenceId = "cached1", MediaStorageValue = "not-in-blob-storage" };
                var id = upload.Create(new MemoryStream(Content, 0, 10));
                upload.Append(new MemoryStream(Content, 10, 10), id);
                upload.UploadRegisteredAsMediaContent(id, first.MediaContentReferenceId);

                // served from the cache: the blob named in the reference does not exist
                Assert.Equal(Content.Skip(4).Take(3), Read(storage.ReadMediaContent(first, new MediaContentRequestParameters(offset: 4, length: 3))));

                var second = upload.Create(new MemoryStream(Content));
                upload.UploadRegisteredAsMediaContent(second, "cached2");
                Assert.Null(LocalContentCache.Instance.GetContentSource(first, 0, 0));
                Assert.NotNull(LocalContentCache.Instance.GetContentSource(new DbMediaContentReference { MediaContentReferenceId = "cached2" }, 0, 0));
                upload.Delete(id);
                upload.Delete(second);
            }
            finally
            {
                ApplicationSettings.Instance.AzureLocalCacheFolder = null;
                ApplicationSettings.Instance.AzureLocalCacheSizeLimit = 0;
                LocalContentCache.Instance = null;
                Directory.Delete(folder, true);
            }
        }
    }
}
