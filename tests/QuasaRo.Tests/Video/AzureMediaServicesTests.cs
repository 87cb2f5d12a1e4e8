using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Azure.Management.Media;
using Microsoft.WindowsAzure.Storage;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Scheduler.Hangfire;
using QuasaRo.Core.Azure;
using QuasaRo.Core.AzureMediaServices;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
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

        static AzureStorageBlob Originals(string name, byte[] bytes)
        {
            var originals = new AzureStorageBlob("originals");
            originals.CreateContainerIfMissing();
            originals.UploadFromStream(name, new MemoryStream(bytes), "video/mp4");
            return originals;
        }

        static MediaServiceStorage LoadStorage()
        {
            var storage = new MediaServiceStorage();
            storage.Load(new CorePluginInfoConfig { Id = 7, Config = Config });
            return storage;
        }

        [Fact]
        public void StoredVideo_IsCopiedIntoItsOwnAsset_AndStoringAgainReusesIt()
        {
            var bytes = Enumerable.Range(0, 5000).Select(i => (byte)(i * 13)).ToArray();
            var originals = Originals("clip.mp4", bytes);
            var storage = LoadStorage();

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

        [Fact]
        public void StoredVideo_ReadsBackAfterTheServiceStateIsDropped()
        {
            var bytes = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
            var originals = Originals("kept.mp4", bytes);
            var storage = LoadStorage();
            var reference = new DbMediaContentReference { MediaContentReferenceId = "kept7", Name = "kept.mp4", ContentType = "video/mp4", VersionId = 1 };
            var content = new BinaryHttpMediaContent(reference, originals.ReadBlob("kept.mp4")) { ContentType = "video/mp4" };
            storage.StoreMedia(content);
            reference.MediaStorageValue = content.MediaStorageValue;

            // a restart of the web app starts with no media-service client state in memory
            ((IDictionary)typeof(AzureMediaServicesClient).GetField("Accounts", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            var restarted = LoadStorage();

            using (var read = new MemoryStream())
            {
                ((BinaryHttpMediaContent)restarted.ReadMediaContent(reference, MediaContentRequestParameters.Stream)).ContentSource.GetStream().CopyTo(read);
                Assert.Equal(bytes, read.ToArray());
            }
        }
    }
}
