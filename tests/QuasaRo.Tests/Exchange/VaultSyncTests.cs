using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.GenericPlugin;
using QuasaRo.Core.Common.Security;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.Core.VaultSynchronization;
using QuasaRo.Core.VaultSynchronization.Models;
using QuasaRo.Core.VaultSynchronization.Util;
using QuasaRo.Core.Windows;
using QuasaRo.Tests.DataAccess;
using QuasaRo.Tests.Service;
using QuasaRo.Tests.Web;
using Xunit;
using IMediaContentRepository = QuasaRo.Core.DataAccess.Repositories.IMediaContentRepository;

namespace QuasaRo.Tests.Exchange
{
    [Collection("DataAccess")]
    public class VaultSyncTests
    {
        readonly ServiceFixture _f;

        public VaultSyncTests(DataAccessFixture db) { _f = new ServiceFixture(db); }

        /// <summary>
        /// Uploads into a folder and the disk storage, as the web host sets them up with the Windows platform plug-in.
        /// </summary>
        internal static void UseUploadsAndDiskStorage()
        {
            var root = Path.Combine(Path.GetTempPath(), "quasaro-vaultsync-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "upload"));
            Directory.CreateDirectory(Path.Combine(root, "disk"));
            CoreConfigurationSection.Instance.UploadFolder = Path.Combine(root, "upload");
            CoreConfigurationSection.Instance.AppSettings["DiskStorage_SavePath"] = Path.Combine(root, "disk");
            IVObjectFactory.Container.Configure(x => x.For<IUpload>().Use(new UploadWindows()));
            const string diskStorage = "QuasaRo.Core.Storage.DiskStorage.DiskStorage,QuasaRo.Core.Storage";
            var storages = IVObjectFactory.GetInstance<IMediaContentRepository>();
            if (!storages.GetMediaStorageTypeId(diskStorage).HasValue)
            {
                storages.RegisterMediaStorageType(diskStorage, 1);
                CacheEventHub.Instance.Notify(null, CacheEventType.MediaStorageCreated);
            }
        }

        static RemoteMediaItem MasterItem(int id, string name) => new RemoteMediaItem
        {
            MediaItem = new MediaItem
            {
                Id = id, VersionId = id * 10, CurrentVersionId = id * 10, Name = name,
                MediaConversions = new List<Media> { new Media { ContentType = "text/plain" } },
                Metadata = new List<Metadata>(), Categories = new List<Category>()
            },
            MetadataDefinitions = new List<MetadataDefinition>()
        };

        [Fact]
        public void ItemDeletedOnTheSlaveButStillOnTheMasterIsTakenBackFromTheTrashcan()
        {
            UseUploadsAndDiskStorage();
            // what the job runner does on the thread of a queued operation
            QuasaRoCorePrincipal.ImpersonateCurrentThread();
            var slave = new SlaveIvHelper(new VaultSyncPluginConfiguration { Identifier = "SyncTrashcan", SdkUser = "iv4sdk", MasterIvUrl = "http://127.0.0.1:9/" });
            slave.EnsureDestinationVault();
            var masterItem = MasterItem(601, "kept.txt");
            var id = slave.UploadMedia(masterItem, new MemoryStream(new byte[] { 1 }));
            slave.MediaService.DeleteMediaItem(id);

            var restored = slave.FindMediaInTrashcan(masterItem);

            Assert.Equal(id, restored.MediaItem.Id);
            Assert.Equal(601, restored.RemoteMediaItemInfo.Id);
            Assert.DoesNotContain(slave.MediaService.GetDeletedMedia(0, 50), m => m.Id == id);
        }
    }

    /// <summary>
    /// The slave is the core in this process, on the data-access fixture's database; the master is a web app of its
    /// own (./build.sh web on another database), reached over HTTP by the SDK. The plug-in is loaded as the web host
    /// loads generic plug-ins, from its TypeRegistrations row.
    /// </summary>
    [Collection("DataAccess")]
    public sealed class VaultSyncJobTests : IClassFixture<WebAppFixture>, IDisposable
    {
        readonly WebAppFixture _app;
        readonly ServiceFixture _f;
        readonly IScheduledJobEngine _engine;

        public VaultSyncJobTests(DataAccessFixture db, WebAppFixture app)
        {
            _app = app;
            _f = new ServiceFixture(db);
            VaultSyncTests.UseUploadsAndDiskStorage();
            _engine = QuasaRo.Tests.Scheduler.ScheduledJobsTests.StartEngine();
        }

        public void Dispose() => _engine.ShutDown();

        static T WaitFor<T>(Func<T> get, Func<T, bool> done, string what)
        {
            var until = DateTime.UtcNow.AddMinutes(3);
            var value = get();
            while (!done(value) && DateTime.UtcNow < until) { Thread.Sleep(1000); value = get(); }
            Assert.True(done(value), what);
            return value;
        }

        [Fact]
        public void MasterItemsAreCopiedIntoTheVaultNamedAfterTheIdentifier()
        {
            var config = new VaultSyncPluginConfiguration
            {
                Identifier = "FromMaster", SdkUser = WebAppFixture.ClientId, SdkPassword = WebAppFixture.ClientSecret, MasterIvUrl = _app.BaseUrl.ToString()
            };
            // on the master, through the SDK: an organized item with a user metadata value, stored by the master's
            // StoreMediaJob (triggered as its job monitor does)
            var master = new MasterIvHelper(config);
            var vault = master.VaultService.Save(new Vault { Name = "Master photos" }, VaultServiceSaveOptions.Vault);
            var upload = master.UploadService.UploadFileContent(new MemoryStream(new byte[] { 1, 2, 3, 4 }), null);
            var item = master.MediaContentService.StoreContentInVault(upload, "notes.txt", "text/plain", vault.Id);
            var caption = new MetadataDefinition { Name = "Caption", MetadataType = MetadataTypes.String, MetadataDefinitionType = MetadataDefinitionTypes.User };
            caption.Id = master.MetadataDefinitionService.Save(caption);
            var value = Metadata.CreateInstance(caption);
            value.Value = "From the master";
            item.Metadata = new List<Metadata> { value };
            master.MediaService.Save(new List<MediaItem> { item }, MediaServiceSaveOptions.Metadata | MediaServiceSaveOptions.MarkAsOrganized);
            WaitFor(() => { _app.TriggerJob(StoreMediaJob.JobId); return master.UpdateMediaItems(0, 0); }, n => n == 1, "the master's item is ready");

            // the plug-in's row, then the plug-in created as the web host's start creates the generic plug-ins (the
            // other plug-ins' rows of this database are left out); its first start queues every instance
            IVObjectFactory.GetInstance<ITypeRegistrationRepository>().Store(new DbTypeRegistration
            {
                Type = typeof(VaultSyncPlugin).AssemblyUnqualifiedName(), Configuration = JsonConvert.SerializeObject(new[] { config })
            });
            CacheEventHub.Instance.Notify(this, CacheEventType.TypeRegistrationCreated);
            IVObjectFactory.GetInstance<QuasaRo.Core.Common.Services.ITypeRegistrationService>().GetInstances<VaultSyncPlugin>();
            Assert.Equal(new[] { "FromMaster" }, VaultSyncPlugin.GetInstances());
            var queue = IVObjectFactory.GetInstance<IQueuedOperationRepository>();
            WaitFor(() => queue.GetAll(), ops => ops.All(o => o.Operation != QueuedOperations.SynchronizeAllAssets), "the synchronization was handled");

            // the copy in the vault named after the identifier, once the slave's StoreMediaJob has stored it
            _engine.TriggerJob(StoreMediaJob.JobId);
            var slaveVault = _f.Service<IVaultService>().Find(new VaultQuery()).Single(v => v.Name == "FromMaster");
            var copies = WaitFor(() => _f.Service<IMediaService>().Find(new MediaItemQuery
            {
                Filter = new MediaItemFilter { VaultId = new List<int> { slaveVault.Id } },
                Populate = new MediaItemPopulationQuery { Metadata = new List<MetadataQuery> { new MetadataQuery { Filter = new MetadataFilter { MetadataDefinitionType = MetadataDefinitionTypes.SynchronizedUser } } } }
            }), found => found.Count == 1, "the copy is stored in the slave vault");
            Assert.Equal("notes.txt", copies[0].Name);
            Assert.Equal("From the master", copies[0].Metadata.Single(m => m.Name == "FromMaster_Caption").Value);
        }
    }
}
