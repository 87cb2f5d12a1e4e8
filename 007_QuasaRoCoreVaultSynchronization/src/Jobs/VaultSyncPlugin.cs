using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.GenericPlugin;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.VaultSynchronization;

namespace QuasaRo.Core.Service.Jobs {

   /// <summary>
   /// Generic plug-in for vault synchronization. Its configuration in the TypeRegistrations table is a JSON list of
   /// instances ({Identifier, SdkUser, SdkPassword, MasterIvUrl}); each instance copies the master's items into the
   /// local vault named after its identifier.
   /// </summary>
   public class VaultSyncPlugin : GenericPluginBase<VaultSyncPlugin, List<VaultSyncPluginConfiguration>> {

      private static readonly VaultSyncQueueDispatcher QueueDispatcher = new VaultSyncQueueDispatcher();

      private static List<VaultSyncPluginConfiguration> _instances = new List<VaultSyncPluginConfiguration>();

      public override void Init(IServiceFactory serviceFactory) {
         base.Init(serviceFactory);
         _instances = Configuration ?? new List<VaultSyncPluginConfiguration>();
         if (!_instances.Any()) {
            return;
         }
         ProcessQueuedOperationsJob.RegisterQueueDispatcher(QueueDispatcher);
         var dbApplicationSettingsHelper = IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>();
         if (!dbApplicationSettingsHelper.VaultSynchronizationJobAdded) {
            VaultSyncQueueDispatcher.SynchronizeAllInstances(0, 0);
            dbApplicationSettingsHelper.VaultSynchronizationJobAdded = true;
         }
      }

      /// <summary>
      /// Identifiers of the configured instances.
      /// </summary>
      public static List<string> GetInstances() {
         return _instances.Select(i => i.Identifier).ToList();
      }

      internal static VaultSyncPluginConfiguration GetInstance(string identifier) {
         return _instances.FirstOrDefault(i => i.Identifier == identifier);
      }
   }
}
