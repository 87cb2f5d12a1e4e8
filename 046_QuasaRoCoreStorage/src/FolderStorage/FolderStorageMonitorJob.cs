/*
 * Scheduled job that keeps one process-wide FolderScanner running for the registered
 * FolderStorage. Each run takes a distributed lock with a ten-second timeout, then looks up the
 * storage type. If the type is not registered, it stops and discards the scanner. Otherwise it
 * creates and starts a scanner only if none exists, so later runs leave a running scanner alone.
 */
using System;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Scheduler;

namespace QuasaRo.Core.Storage.FolderStorage
{
    public sealed class FolderStorageMonitorJob : ScheduledJob2Base
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FolderStorageMonitorJob));

        /// <summary>
        /// Static, so it outlives a single job run and is shared by all instances of the job in the
        /// process.
        /// </summary>
        private static FolderScanner _folderScanner;

        public override void Run(ICancellationToken cancellationToken)
        {
            var distributedLockFactory = IVObjectFactory.GetInstance<IDistributedLockFactory>();
            using (distributedLockFactory.AcquireLock("FolderStorageMonitorJob", TimeSpan.FromSeconds(10)))
            {
                var sf = IVObjectFactory.GetInstance<Common.Services.ICoreServiceFactory>();

                var mediaStorageService = sf.GetService<Common.Services.IMediaStorageService>();
                var storageTypeId = mediaStorageService.GetMediaStorageTypeId(typeof(FolderStorage));
                if (storageTypeId == null)
                {
                    Log.Warn("FolderStorage is not registered as a MediaStorageType. FolderStorageMonitorJob is disabled");

                    if (_folderScanner != null)
                    {
                        _folderScanner.Stop();
                        _folderScanner = null;
                    }

                    return;
                }

                var folderStorage = (FolderStorage)mediaStorageService.GetMediaStorage(storageTypeId.Value);

                if (_folderScanner == null)
                {
                    _folderScanner = new FolderScanner(storageTypeId.Value, folderStorage);
                    _folderScanner.Start();
                }
            }
        }

    }
}
