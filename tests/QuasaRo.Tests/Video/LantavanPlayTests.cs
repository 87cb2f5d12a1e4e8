using System;
using System.IO;
using System.Linq;
using System.Threading;
using Lantavan.Plus.Play.Client;
using Microsoft.Extensions.Options;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Azure;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Lantavan.Play;
using QuasaRo.Core.Lantavan.Play.Jobs;
using QuasaRo.Core.Windows;
using QuasaRo.Tests.DataAccess;
using QuasaRo.Tests.Platform;
using QuasaRo.Tests.Service;
using QuasaRo.Tests.Services;
using Xunit;
using IMediaContentService = QuasaRo.Core.Common.Services.IMediaContentService;
using IMediaStorageService = QuasaRo.Core.Common.Services.IMediaStorageService;

namespace QuasaRo.Tests.Video
{
    public sealed class PlayServiceStandIn : StandIn { public PlayServiceStandIn(string arguments = null) : base("PlayService", arguments) { } }

    [Collection("DataAccess")]
    public class LantavanPlayTests : IClassFixture<AzuriteFixture>
    {
        const string DiskStorageType = "QuasaRo.Core.Storage.DiskStorage.DiskStorage,QuasaRo.Core.Storage";
        const string PlayStorageType = "QuasaRo.Core.Lantavan.Play.LantavanPlayStorage,QuasaRo.Core.Lantavan.Play";
        readonly ServiceFixture _f;

        public LantavanPlayTests(DataAccessFixture db, AzuriteFixture azurite) { _f = new ServiceFixture(db); }

        [Fact]
        public void VideoStoredInPlay_GetsItsManifestUrlFromTheSyncJob()
        {
            using (var play = new PlayServiceStandIn())
            {
                // uploads and a disk storage for the item, the Play storage as a row of MediaStorageTypes with its settings
                var root = Path.Combine(Path.GetTempPath(), "quasaro-play-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(root, "upload"));
                Directory.CreateDirectory(Path.Combine(root, "disk"));
                CoreConfigurationSection.Instance.UploadFolder = Path.Combine(root, "upload");
                CoreConfigurationSection.Instance.AppSettings["DiskStorage_SavePath"] = Path.Combine(root, "disk");
                IVObjectFactory.Container.Configure(x => x.For<IUpload>().Use(new UploadWindows()));
                var storages = _f.Service<IMediaStorageService>();
                var repository = IVObjectFactory.GetInstance<IMediaContentRepository>();
                if (!repository.GetMediaStorageTypeId(DiskStorageType).HasValue) repository.RegisterMediaStorageType(DiskStorageType, 1);
                var playId = repository.GetMediaStorageTypeId(PlayStorageType) ?? repository.RegisterMediaStorageType(PlayStorageType, 0);
                var config = "{\"serviceUrl\":\"" + play.BaseUrl + "\",\"clientId\":\"quasaro\",\"clientSecret\":\"secret\"}";
                storages.UpdateSettings(playId, config);

                // a video item; its original goes to Play from the blob the upload left in the storage account
                var content = _f.Service<IMediaContentService>();
                var bytes = Enumerable.Range(0, 4000).Select(i => (byte)(i * 11)).ToArray();
                var vault = _f.Service<IVaultService>().Save(new Vault { Name = "Videos" }, VaultServiceSaveOptions.Vault);
                var uploadId = _f.Service<IUploadService>().UploadFileContent(new MemoryStream(bytes), null);
                var item = content.StoreContentInVault(uploadId, "clip.dat", "application/octet-stream", vault.Id);
                var original = content.GetOriginalMediaContentReference(item.MediaVersion.Id);
                var blobs = new AzureStorageBlob("uploads");
                blobs.CreateContainerIfMissing();
                blobs.UploadFromStream("clip.mp4", new MemoryStream(bytes), "video/mp4");
                var storage = new LantavanPlayStorage();
                storage.Load(new CorePluginInfoConfig { Id = playId, Config = config });
                var video = new BinaryHttpMediaContent { ContentType = "video/mp4", MediaStorageValue = original.MediaStorageValue, ContentSource = blobs.ReadBlob("clip.mp4") };
                Assert.True(storage.CanStoreMedia(video));
                storage.StoreMedia(video);
                var stored = LantavanPlayStorageValue.Parse(video.MediaStorageValue);
                Assert.NotNull(stored.AssetId);
                Assert.Null(stored.Url);
                repository.UpdateReference(original.MediaContentReferenceId, r => { r.MediaStorageTypeId = playId; r.MediaStorageValue = video.MediaStorageValue; });

                using (var job = new SynchronizePlayVideoDataJob())
                {
                    job.Run(new CancellationTokenWrapper(CancellationToken.None));
                }

                var synced = LantavanPlayStorageValue.Parse(repository.GetMediaContentReference(original.MediaContentReferenceId).MediaStorageValue);
                Assert.Equal(stored.AssetId, synced.AssetId);
                Assert.Equal(play.BaseUrl + "/streams/" + stored.AssetId + "/manifest.m3u8", synced.Url);
            }
        }

        [Fact]
        public void PlayClientThatIgnoresSslErrors_ReachesAServiceWithASelfSignedCertificate()
        {
            using (var play = new PlayServiceStandIn("1 40 https"))
            using (var client = new LantavanPlayClient(new OptionsWrapper<LantavanPlayClientOptions>(new LantavanPlayClientOptions { ServiceUrl = play.BaseUrl.Replace("http://", "https://"), ClientId = "quasaro", ClientSecret = "secret", IgnoreSslErrors = true })))
                Assert.Equal(40, client.GetUsageStatistics().MaxHours);
        }

        [Fact]
        public void VideoStoredInPlay_IsReadBackAfterItsUploadIsDeleted()
        {
            using (var play = new PlayServiceStandIn())
            {
                // the Azure platform's upload, stored in Play as StoreMediaJob does it: the storage takes the upload's
                // blob, then the job deletes the upload (the storage marked it a normal transfer)
                var upload = new UploadAzure();
                IVObjectFactory.Container.Configure(x => x.For<IUpload>().Use(upload));
                var bytes = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
                var id = upload.Create(new MemoryStream(bytes));
                var reference = new DbMediaContentReference { MediaContentReferenceId = Guid.NewGuid().ToString("N"), Name = "clip.mp4", ContentType = "video/mp4", MediaStorageValue = id.ToString() };
                var storage = new LantavanPlayStorage();
                storage.Load(new CorePluginInfoConfig { Id = 0, Config = "{\"serviceUrl\":\"" + play.BaseUrl + "\",\"clientId\":\"quasaro\",\"clientSecret\":\"secret\"}" });
                var video = new BinaryHttpMediaContent(reference, upload.Read(id, reference.MediaContentReferenceId, null, MediaContentRequestFormat.All)) { ContentType = "video/mp4" };
                storage.StoreMedia(video);
                Assert.Equal(StorageUploadHandleTypes.NormalTransfer, upload.GetStorageUploadHandleType(id));
                upload.Delete(id);

                reference.MediaStorageValue = video.MediaStorageValue;
                using (var read = new MemoryStream())
                {
                    ((BinaryHttpMediaContent)storage.ReadMediaContent(reference, MediaContentRequestParameters.Stream)).ContentSource.GetStream().CopyTo(read);
                    Assert.Equal(bytes, read.ToArray());
                }
            }
        }
    }
}
