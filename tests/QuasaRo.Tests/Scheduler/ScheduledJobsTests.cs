using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin.Builder;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Scheduler.Hangfire;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.Core.Storage.FolderStorage;
using QuasaRo.Tests.DataAccess;
using QuasaRo.Tests.Service;
using Xunit;
using IMediaContentService = QuasaRo.Core.Common.Services.IMediaContentService;

namespace QuasaRo.Tests.Scheduler
{
    /// <summary>
    /// The scheduled jobs the data patches register in the ScheduledJobs table, run by the Hangfire engine as the web host
    /// starts it (its bootstrapper's registrations, then IScheduledJobHelper.Start) and triggered by their ids.
    /// </summary>
    [Collection("DataAccess")]
    public sealed class ScheduledJobsTests : IDisposable
    {
        readonly ServiceFixture _f;
        readonly IScheduledJobEngine _engine;

        public ScheduledJobsTests(DataAccessFixture db)
        {
            _f = new ServiceFixture(db);
            _engine = StartEngine();
        }

        /// <summary>The scheduled-job engine as the web host starts it.</summary>
        internal static IScheduledJobEngine StartEngine()
        {
            IVObjectFactory.Container.Configure(x =>
            {
                x.For<IScheduledJobEngine>().Use(new HangfireScheduledJobEngine());
                x.For<IScheduledJobHelper>().Use<ScheduledJobHelper>().Singleton();
                x.For<IDistributedLockFactory>().Use(new HangfireDistributedLockFactory());
            });
            IVObjectFactory.GetInstance<IScheduledJobHelper>().Start(new AppBuilder());
            return IVObjectFactory.GetInstance<IScheduledJobEngine>();
        }

        public void Dispose() => _engine.ShutDown();

        static void WaitFor(Func<bool> done, string what)
        {
            var until = DateTime.UtcNow.AddSeconds(90);
            while (!done() && DateTime.UtcNow < until) Thread.Sleep(250);
            Assert.True(done(), what);
        }

        [Fact]
        public void BatchJobQueuedAsAtStartIsExecuted()
        {
            // what the web host does at start when the media item states were never recalculated
            var batchJobs = IVObjectFactory.GetInstance<IBatchJobRepository>();
            batchJobs.Create(new UpdateMediaItemStateBatchJob { Configuration = new UpdateMediaItemStateBatchJob.UpdateMediaItemStateBatchJobConfiguration() }.SerializeToNewDbBatchJob());
            _engine.TriggerJob(nameof(BatchJobExecutingJob));
            WaitFor(() => batchJobs.GetJobs<UpdateMediaItemStateBatchJob>(BatchJobStatus.Completed).Any(), "batch job completed");
        }

        [Fact]
        public void QueuedOperationIsDispatched()
        {
            // a dispatcher the web host registers at start, and an operation queued as its EnqueueConversion queues one
            ProcessQueuedOperationsJob.RegisterQueueDispatcher(new ConvertIndexedFormatsQueueDispatcher());
            var queue = IVObjectFactory.GetInstance<IQueuedOperationRepository>();
            var id = queue.Create(QueuedOperations.EnsureAssetConversions, new EnsureAssetConversionArgument { Assets = new int[0] });
            _engine.TriggerJob("ProcessQueuedOperationsJob");
            WaitFor(() => queue.GetById(id) == null, "queued operation handled");
        }

        [Fact]
        public void UploadIsStoredByStoreMediaJob()
        {
            var root = Path.Combine(Path.GetTempPath(), "quasaro-c004-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "disk"));
            CoreConfigurationSection.Instance.AppSettings["DiskStorage_SavePath"] = Path.Combine(root, "disk");
            var uploads = new FolderUpload(root);
            IVObjectFactory.Container.Configure(x => x.For<IUpload>().Use(uploads));
            var storages = IVObjectFactory.GetInstance<IMediaContentRepository>();
            const string diskStorage = "QuasaRo.Core.Storage.DiskStorage.DiskStorage,QuasaRo.Core.Storage";
            if (!storages.GetMediaStorageTypeId(diskStorage).HasValue)
            {
                storages.RegisterMediaStorageType(diskStorage, 1);
                CacheEventHub.Instance.Notify(this, CacheEventType.MediaStorageCreated);
            }
            var vault = _f.Service<IVaultService>().Save(new Vault { Name = "Scheduled" }, VaultServiceSaveOptions.Vault);
            var content = _f.Service<IMediaContentService>();
            var upload = _f.Service<IUploadService>().UploadFileContent(new MemoryStream(Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray()), null);
            var item = content.StoreContentInVault(upload, "data.bin", "application/octet-stream", vault.Id);

            _engine.TriggerJob(StoreMediaJob.JobId);
            WaitFor(() => content.GetOriginalMediaContentReference(item.MediaVersion.Id).MediaStorageTypeId.HasValue, "original stored");

            var versions = IVObjectFactory.GetInstance<IMediaVersionRepository>();
            _engine.TriggerJob(nameof(ContentHashJob));
            WaitFor(() => versions.Get(item.MediaVersion.Id, false).ContentHashId.HasValue, "content hash filled");

            var items = IVObjectFactory.GetInstance<IMediaItemRepository>();
            items.DeleteItems(new[] { item.Id }, true);
            _engine.TriggerJob(nameof(CleanUpJob));
            WaitFor(() => items.IsMediaItemRemoved(item.Id), "deleted item purged");
        }

        [Fact]
        public void FolderStorageMonitorJobFollowsTheFilesOfItsFolder()
        {
            var root = Path.Combine(Path.GetTempPath(), "quasaro-c046-" + Guid.NewGuid().ToString("N"));
            var watched = Path.Combine(root, "watched");
            Directory.CreateDirectory(Path.Combine(root, "shoot"));
            Directory.CreateDirectory(watched);
            File.WriteAllText(Path.Combine(root, "shoot", "a.txt"), "A");
            File.WriteAllText(Path.Combine(watched, "first.txt"), "F");
            var vault = _f.Service<IVaultService>().Save(new Vault { Name = "Watched" }, VaultServiceSaveOptions.Vault);
            FolderStorageConfigurationHelper.Folders.Add(new FolderConfigurationElement { Id = 46, Path = watched, VaultId = vault.Id });
            var storages = IVObjectFactory.GetInstance<IMediaContentRepository>();
            var typeId = storages.RegisterMediaStorageType("QuasaRo.Core.Storage.FolderStorage.FolderStorage,QuasaRo.Core.Storage", 1);
            CacheEventHub.Instance.Notify(this, CacheEventType.MediaStorageCreated);
            var items = IVObjectFactory.GetInstance<IMediaItemRepository>();
            List<int> Ids() => items.GetMediaItemsInVault(vault.Id).Select(i => i.MediaItemId).OrderBy(i => i).ToList();
            try
            {
                new FolderStorageMonitorJob().Run(null);
                WaitFor(() => Ids().Count == 1, "the folder's file registered by the first scan");
                var first = Ids();
                Directory.Move(Path.Combine(root, "shoot"), Path.Combine(watched, "shoot"));
                WaitFor(() => Ids().Count == 2, "the file of a folder moved in registered");
                var movedIn = Ids();
                Directory.Move(Path.Combine(watched, "shoot"), Path.Combine(watched, "shoot2"));
                WaitFor(() => Ids().Count == 2 && !Ids().SequenceEqual(movedIn), "the file of the renamed folder registered anew, its old item deleted");
                Directory.Move(Path.Combine(watched, "shoot2"), Path.Combine(root, "shoot2"));
                WaitFor(() => Ids().SequenceEqual(first), "the file of a folder moved out deleted");
            }
            finally
            {
                storages.UnregisterMediaStorageType(typeId);
                CacheEventHub.Instance.Notify(this, CacheEventType.MediaStorageModified);
                new FolderStorageMonitorJob().Run(null); // stops the scanner
                FolderStorageConfigurationHelper.Folders.RemoveAll(f => f.Id == 46);
            }
        }

        /// <summary>Uploads kept as files in a folder (the platform plug-ins that keep them are not in this build).</summary>
        sealed class FolderUpload : IUpload
        {
            readonly string _folder;
            public FolderUpload(string folder) { _folder = folder; }
            string PathOf(UploadContentId id) => Path.Combine(_folder, id.ToString());
            public UploadContentId Create(Stream content) { var id = new UploadContentId(); Append(content, id); return id; }
            public UploadContentId CreateFromBlobStorage(Uri uri) => throw new NotSupportedException();
            public void Append(Stream content, UploadContentId uploadFileId) { using (var f = new FileStream(PathOf(uploadFileId), FileMode.Append)) content.CopyTo(f); }
            public bool Exists(UploadContentId uploadContentId) => File.Exists(PathOf(uploadContentId));
            public IMediaContentSource Read(UploadContentId uploadContentId, string mediaContentReferenceId, string distinguisher, MediaContentRequestFormat requestFormat) => new FileStreamMediaContentSource(PathOf(uploadContentId));
            public bool IsHandledByStorage(UploadContentId uploadContentId) => false;
            public void Delete(UploadContentId uploadContentId) => File.Delete(PathOf(uploadContentId));
            public void SetIsHandledByStorage(UploadContentId uploadContentId, bool isHandledByStorage = true) { }
            public StorageUploadHandleTypes GetStorageUploadHandleType(UploadContentId uploadContentId) => StorageUploadHandleTypes.None;
            public void SetStorageUploadHandleType(UploadContentId uploadContentId, StorageUploadHandleTypes storageUploadHandleType) { }
            public Task RemoveOrphanedUploadsAsync(DateTime deadline, List<UploadContentId> pendingUploads, ICancellationToken cancellationToken) => Task.CompletedTask;
            public void UploadRegisteredAsMediaContent(UploadContentId uploadContentId, string mediaContentReferenceId) { }
        }
    }
}
