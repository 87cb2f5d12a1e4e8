namespace QuasaRo.Core.VaultSynchronization {

   /// <summary>
   /// Identifier (also the name of the local vault), the SDK user with its password and the URL of the master instance.
   /// </summary>
   public class VaultSyncPluginConfiguration {

      public string Identifier { get; set; }

      public string SdkUser { get; set; }

      public string SdkPassword { get; set; }

      public string MasterIvUrl { get; set; }
   }
}
