using System.Linq;
using Newtonsoft.Json;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.VaultSynchronization;
using QuasaRo.Core.VaultSynchronization.Util;
using JsonConverter = QuasaRo.Common.Serialization.JsonConverter;

namespace QuasaRo.Core.Service.Jobs {

   /// <summary>
   /// Queues and runs the synchronization of a vault sync instance: master items are copied into the local vault
   /// named after the instance identifier.
   /// </summary>
   public class VaultSyncQueueDispatcher : IQueueDispatcher {

      private static readonly ILog Log = LogManager.GetLogger(typeof(VaultSyncQueueDispatcher));

      public bool? HandleOperation(DbQueuedOperation queuedOperation, ICancellationToken cancellationToken) {
         if (queuedOperation.Operation != QueuedOperations.SynchronizeAllAssets) {
            return null;
         }
         var arg = JsonConverter.Default.Deserialize<VaultSyncArgument>(queuedOperation.Argument);
         var config = VaultSyncPlugin.GetInstance(arg.Identifier);
         if (config == null) {
            Log.Warn($"Vault sync instance {arg.Identifier} is not configured.");
            return true;
         }
         Synchronize(config, arg.Skip, arg.Take, arg.Force, cancellationToken);
         return true;
      }

      private static void Synchronize(VaultSyncPluginConfiguration config, int skip, int take, bool force, ICancellationToken cancellationToken) {
         Log.Info($"Synchronizing {config.Identifier} from {config.SdkUser}@{config.MasterIvUrl} (skip {skip}, take {take}, force {force})...");
         var slave = new SlaveIvHelper(config);
         var master = new MasterIvHelper(config);
         slave.EnsureDestinationVault();
         slave.UpdateMediaItems();
         master.UpdateMediaItems(skip, take);
         // Deletions need the whole list of the master, so a page of it deletes nothing.
         if (skip == 0 && take == 0) {
            slave.PrepareFinalization(master.MediaItems);
         }

         foreach (var remoteItem in master.MediaItems) {
            cancellationToken.ThrowIfCancellationRequested();
            var localItem = slave.FetchLocalMediaItem(remoteItem.MediaItem);
            if (localItem == null) {
               // another version of the item, in the vault or in its trashcan
               var earlierItem = slave.MediaItems.FirstOrDefault(mi => mi.RemoteMediaItemInfo != null && mi.RemoteMediaItemInfo.Id == remoteItem.MediaItem.Id)
                  ?? slave.FindMediaInTrashcan(remoteItem);
               if (earlierItem != null && earlierItem.RemoteMediaItemInfo.VersionId == remoteItem.MediaItem.VersionId) {
                  localItem = earlierItem;
               } else {
                  using (var stream = master.OpenOriginalContent(remoteItem)) {
                     if (earlierItem == null) {
                        slave.UploadMedia(remoteItem, stream);
                     } else {
                        slave.UploadNewMediaVersion(remoteItem, stream, earlierItem.MediaItem.Id);
                     }
                  }
               }
            }

            if (localItem != null) {
               localItem.IsProcessed = true;
               if (force) {
                  // without the stored master info the local hashes are empty, so everything is applied again
                  localItem.RemoteMediaItemInfo = null;
               }
               if (localItem.HashCode != remoteItem.HashCode) {
                  slave.UpdateMedia(remoteItem, localItem);
               }
            }
            slave.EnsureCorrectMediaVersion(remoteItem);
         }

         slave.FinalizeSynchronization?.Invoke();
         Log.Info($"Synchronized {master.MediaItems.Count} items of {config.Identifier}.");
      }

      /// <summary>
      /// Queues the synchronization of one instance. A take of 0 reads all of the master's items from skip on;
      /// force applies metadata and categories again even when their hashes match.
      /// </summary>
      public static void SynchronizeInstance(string instanceName, int skip = 0, int take = 0, bool force = false) {
         var queuedOperationRepository = IVObjectFactory.GetInstance<IQueuedOperationRepository>();
         var arg = new VaultSyncArgument {Identifier = instanceName, Skip = skip, Take = take, Force = force};
         queuedOperationRepository.Create(QueuedOperations.SynchronizeAllAssets, arg);
         IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob("ProcessQueuedOperationsJob");
      }

      public static void SynchronizeAllInstances(int skip, int take) {
         foreach (var instanceName in VaultSyncPlugin.GetInstances()) {
            SynchronizeInstance(instanceName, skip, take);
         }
      }
   }

   public class VaultSyncArgument {
      [JsonProperty("identifier")]
      public string Identifier { get; set; }

      [JsonProperty("skip")]
      public int Skip { get; set; }

      [JsonProperty("take")]
      public int Take { get; set; }

      [JsonProperty("force")]
      public bool Force { get; set; }
   }
}
