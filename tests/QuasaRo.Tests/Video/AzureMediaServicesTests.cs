using System.IO;
using System.Linq;
using Microsoft.WindowsAzure.Storage;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Scheduler.Hangfire;
using QuasaRo.Core.Azure;
using QuasaRo.Core.AzureMediaServices;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Tests.DataAccess;
using QuasaRo.Tests.Platform;
using QuasaRo.Tests.Service;
using Xunit;

namespace QuasaRo.Tests.Video
{
    [Collection("DataAccess")]
    public class AzureMediaServicesTests : IClassFixture<AzuriteFixture>
    {
        // the media service account by its resource id; the service stand-in keeps it in memory, its storage is Azurite
        const string Config = "{\"mediaServiceId\":\"tenant.example/resource/subscriptions/sub/resourceGroups/rg/providers/Microsoft.Media/mediaservices/videos\",\"clientId\":\"quasaro\",\"clientSecret\":\"secret\",\"assetPrefix\":\"test\",\"tier\":\"Standard\"}";

        public AzureMediaServicesTests(DataAccessFixture db, AzuriteFixture azurite)
        {
            new ServiceFixture(db);
            // as the core host registers it
            IVObjectFactory.Container.Configure(x => x.For<IDistributedLockFactory>().Use(new HangfireDistributedLockFactory()));
        }

        [Fact]
        public void StoredVideo_IsCopiedIntoItsOwnAsset_AndStoringAgainReusesIt()
        {
            var originals = new AzureStorageBlob("originals");
            originals.CreateContainerIfMissing();
            var bytes = Enumerable.Range(0, 5000).Select(i => (byte)(i * 13)).ToArray();
            originals.UploadFromStream("clip.mp4", new MemoryStream(bytes), "video/mp4");
            var storage = new MediaServiceStorage();
            storage.Load(new CorePluginInfoConfig { Id = 7, Config = Config });

            var content = new BinaryHttpMediaContent { ContentType = "video/mp4", MediaContentReferenceId = "clip42", ContentSource = originals.ReadBlob("clip.mp4") };
            Assert.True(storage.CanStoreMedia(content));
            storage.StoreMedia(content);

            var value = MediaServiceStorageValue.Parse(content.MediaStorageValue);
            Assert.Equal("test-clip42", value.AssetName);
            Assert.Equal("clip.mp4", value.AssetBlobName);
            var copy = CloudStorageAccount.Parse(AzureStorageBlob.GetDefaultConnectionString()).CreateCloudBlobClient()
                .GetContainerReference(value.AssetName).GetBlockBlobReference(value.AssetBlobName);
            copy.FetchAttributes();
            var stored = new byte[copy.Properties.Length];
            copy.DownloadToByteArray(stored, 0);
            Assert.Equal(bytes, stored);

            // the asset exists now: the same content is checked against it instead of making another
            var again = new BinaryHttpMediaContent { ContentType = "video/mp4", MediaContentReferenceId = "clip42", ContentSource = originals.ReadBlob("clip.mp4") };
            storage.StoreMedia(again);
            Assert.Equal(content.MediaStorageValue, again.MediaStorageValue);
        }
    }
}
