using System;
using System.IO;
using System.Linq;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Windows;
using QuasaRo.Tests.DataAccess;
using Xunit;
using IMediaContentService = QuasaRo.Core.Common.Services.IMediaContentService;
using IVaultService = QuasaRo.Common.Services.IVaultService;
using IMediaFormatService = QuasaRo.Core.Common.Services.IMediaFormatService;

namespace QuasaRo.Tests.Service
{
    [Collection("DataAccess")]
    public class MediaContentServiceTests
    {
        const string DiskStorageType = "QuasaRo.Core.Storage.DiskStorage.DiskStorage,QuasaRo.Core.Storage";
        readonly ServiceFixture _f;

        public MediaContentServiceTests(DataAccessFixture db) { _f = new ServiceFixture(db); }

        /// <summary>
        /// The web host's set-up for uploads and disk storage: the upload folder and the disk
        /// storage's folder are settings, the Windows platform plug-in registers its IUpload, the storage type is a
        /// row in MediaStorageTypes.
        /// </summary>
        void UseUploadsAndDiskStorage()
        {
            var root = Path.Combine(Path.GetTempPath(), "quasaro-c022-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "upload"));
            Directory.CreateDirectory(Path.Combine(root, "disk"));
            CoreConfigurationSection.Instance.UploadFolder = Path.Combine(root, "upload");
            CoreConfigurationSection.Instance.AppSettings["DiskStorage_SavePath"] = Path.Combine(root, "disk");
            IVObjectFactory.Container.Configure(x => x.For<IUpload>().Use(new UploadWindows()));
            var repository = IVObjectFactory.GetInstance<IMediaContentRepository>();
            if (!repository.GetMediaStorageTypeId(DiskStorageType).HasValue)
            {
                repository.RegisterMediaStorageType(DiskStorageType, 1);
                CacheEventHub.Instance.Notify(this, CacheEventType.MediaStorageCreated);
            }
        }

        [Fact]
        public void UploadedFileIsStoredAsNewMediaItemAndAsNewVersion()
        {
            UseUploadsAndDiskStorage();
            var vault = _f.Service<IVaultService>().Save(new Vault { Name = "Uploads" }, VaultServiceSaveOptions.Vault);
            var content = _f.Service<IMediaContentService>();
            var bytes = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();

            var item = UploadAndStore(vault.Id, "notes.dat", "application/octet-stream", bytes);
            Assert.Equal(vault.Id, item.VaultId);

            var stored = content.GetOriginalMediaContentReference(item.MediaVersion.Id);
            Assert.NotNull(stored.MediaStorageTypeId);
            Assert.Equal(bytes, ReadAll(content.GetMediaContent(stored, MediaContentRequestParameters.LocalStream)));

            // a second upload becomes the item's current version
            var secondUpload = _f.Service<IUploadService>().UploadFileContent(new MemoryStream(new byte[] { 1, 2, 3 }), null);
            var version = content.StoreContentAsNewVersion(secondUpload, "notes-2.dat", null, item.Id);
            Assert.NotEqual(item.MediaVersion.Id, version.Id);
            Assert.Equal("notes-2.dat", content.GetOriginalMediaContentReference(version.Id).Name);
            // until it is stored, its content is read from the upload
            Assert.Equal(new byte[] { 1, 2, 3 }, ReadAll(content.GetMediaContent(content.GetOriginalMediaContentReference(version.Id), MediaContentRequestParameters.LocalStream)));
        }

        /// <summary>
        /// Uploads the bytes as a new media item and does what StoreMediaJob does with a new
        /// upload: analyse it, then store it in a storage.
        /// </summary>
        MediaItem UploadAndStore(int vaultId, string name, string contentType, byte[] bytes)
        {
            var content = _f.Service<IMediaContentService>();
            var uploadId = _f.Service<IUploadService>().UploadFileContent(new MemoryStream(bytes), null);
            var item = content.StoreContentInVault(uploadId, name, contentType, vaultId);
            var original = content.GetOriginalMediaContentReference(item.MediaVersion.Id);
            Assert.Null(original.MediaStorageTypeId);
            var uploads = IVObjectFactory.GetInstance<IUpload>();
            var id = new UploadContentId(original.MediaStorageValue);
            content.AnalyzeAndUpdateUploadedMedia(original, uploads, id, new BinaryHttpMediaContent { Name = original.Name, ContentType = original.ContentType });
            using (var source = uploads.Read(id, original.MediaContentReferenceId, null, MediaContentRequestFormat.All))
            {
                content.StoreContent(original, new BinaryHttpMediaContent(original, source));
            }
            // StoreMediaJob then marks the version stored (here without queuing its follow-up jobs)
            IVObjectFactory.GetInstance<IMediaVersionRepository>().AddState(original.VersionId, MediaItemStates.OriginalContentStored);
            return item;
        }

        [Fact]
        public void ResizedImageIsConvertedOnFirstReadAndStored()
        {
            UseUploadsAndDiskStorage();
            var conversions = IVObjectFactory.GetInstance<IMediaConversionRepository>();
            const string converterType = "QuasaRo.Core.Conversion.DotNetJpegConverter,QuasaRo.Core.Conversion";
            if (conversions.GetMediaConverterType(converterType) == null)
            {
                conversions.RegisterMediaConverterType(new QuasaRo.Core.Common.DbEntities.DbMediaConverterType { Type = converterType, Priority = 1 });
                CacheEventHub.Instance.Notify(this, CacheEventType.MediaConverterCreated);
            }
            var vault = _f.Service<IVaultService>().Save(new Vault { Name = "Images" }, VaultServiceSaveOptions.Vault);
            byte[] jpeg;
            using (var bitmap = new System.Drawing.Bitmap(200, 100))
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                jpeg = ms.ToArray();
            }
            var item = UploadAndStore(vault.Id, "photo.jpg", "image/jpeg", jpeg);

            var content = _f.Service<IMediaContentService>();
            var thumb = _f.Service<IMediaFormatService>().GetIndexedFormat(IndexFormat.Square50);
            var reference = content.GetOrCreateMediaVersionContentReference(item.MediaVersion.Id, thumb.Id, (CorePublishInfo)null);
            Assert.Null(reference.MediaStorageTypeId);
            // its media information comes from the analysed original's before it is converted (the image analysis checks its size)
            Assert.Equal(50, Assert.IsType<Image>(reference.Media).Width);

            using (var converted = (BinaryHttpMediaContent)content.GetMediaContent(reference, MediaContentRequestParameters.LocalStream))
            using (var image = System.Drawing.Image.FromStream(converted.ContentSource.GetStream()))
            {
                Assert.Equal(50, image.Width);
                Assert.Equal(50, image.Height);
            }
            // the conversion was stored and is read from the storage from now on
            Assert.NotNull(content.GetOrCreateMediaVersionContentReference(item.MediaVersion.Id, thumb.Id, (CorePublishInfo)null).MediaStorageTypeId);
        }

        [Fact]
        public void OlderVersionIsDeletedUndeletedAndMadeCurrent()
        {
            UseUploadsAndDiskStorage();
            var vault = _f.Service<IVaultService>().Save(new Vault { Name = "Versions" }, VaultServiceSaveOptions.Vault);
            var item = UploadAndStore(vault.Id, "a.txt", "text/plain", new byte[] { 65 });
            var first = item.MediaVersion.Id;
            var upload = _f.Service<IUploadService>().UploadFileContent(new MemoryStream(new byte[] { 66 }), null);
            var second = _f.Service<IMediaContentService>().StoreContentAsNewVersion(upload, "b.txt", null, item.Id).Id;
            var versions = _f.Service<QuasaRo.Common.Services.IMediaVersionService>();

            versions.Delete(first);
            Assert.Contains(versions.GetDeletedVersions(0, 100), v => v.Id == first);
            versions.Undelete(first);
            Assert.DoesNotContain(versions.GetDeletedVersions(0, 100), v => v.Id == first);

            versions.SetCurrent(first);
            var mediaItems = IVObjectFactory.GetInstance<IMediaItemRepository>();
            Assert.Equal(first, mediaItems.GetMediaItem(item.Id).CurrentVersionId);
            Assert.NotEqual(first, second);
        }

        /// <summary>
        /// A plug-in that follows version changes (data exchange, inRiver) queues its dispatch when
        /// a version is altered. Making the older version current again then fails (another user
        /// has moved the item meanwhile), so that dispatch does not stay queued either.
        /// </summary>
        [Fact]
        public void FailedSetCurrentLeavesNoDispatchOfItsListeners()
        {
            UseUploadsAndDiskStorage();
            var vault = _f.Service<IVaultService>().Save(new Vault { Name = "Moved" }, VaultServiceSaveOptions.Vault);
            var item = UploadAndStore(vault.Id, "a.txt", "text/plain", new byte[] { 65 });
            var upload = _f.Service<IUploadService>().UploadFileContent(new MemoryStream(new byte[] { 66 }), null);
            var second = _f.Service<IMediaContentService>().StoreContentAsNewVersion(upload, "b.txt", null, item.Id).Id;
            var queue = IVObjectFactory.GetInstance<IQueuedOperationRepository>();
            var mediaItems = IVObjectFactory.GetInstance<IMediaItemRepository>();
            var dispatch = "altered " + item.MediaVersion.Id;
            var other = _f.Service<IVaultService>().Save(new Vault { Name = "Elsewhere" }, VaultServiceSaveOptions.Vault);
            EventHandler<CacheEventArgs> plugin = (s, e) =>
            {
                if (e.EventType != CacheEventType.VersionAltered) return;
                queue.Create(QueuedOperations.DispatchDataExchange, dispatch);
                using (new QuasaRo.Core.Transactions.CoreTransactionScope(System.Transactions.TransactionScopeOption.Suppress))
                    mediaItems.UpdateVault(item.Id, other.Id); // another user's move, in their own request
            };

            CacheEventHub.Instance.Trigger += plugin;
            try { Assert.ThrowsAny<Exception>(() => _f.Service<QuasaRo.Common.Services.IMediaVersionService>().SetCurrent(item.MediaVersion.Id)); }
            finally { CacheEventHub.Instance.Trigger -= plugin; }
            Assert.Equal(second, mediaItems.GetMediaItem(item.Id).CurrentVersionId);
            Assert.DoesNotContain(queue.GetAllAsync().Result, o => o.Argument == "\"" + dispatch + "\"");
        }

        static byte[] ReadAll(MediaContent content)
        {
            using (content)
            using (var stream = ((BinaryHttpMediaContent)content).ContentSource.GetStream())
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
