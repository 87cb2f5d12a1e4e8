using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;

namespace QuasaRo.Core.VaultSynchronization.Util {

   /// <summary>
   /// One side of a synchronization: its client, the services reached through it, and the items and definitions
   /// read from it.
   /// </summary>
   public abstract class IvHelper<T> {

      private readonly QuasaRo.Client.Client _client;

      protected IvHelper(QuasaRo.Client.Client client) {
         _client = client;
      }

      /// <summary>
      /// Client of this side.
      /// </summary>
      internal virtual QuasaRo.Client.Client IvClient => _client;

      public List<T> MediaItems { get; set; } = new List<T>();

      public List<MetadataDefinition> MetadataDefinitions { get; set; } = new List<MetadataDefinition>();

      public List<Category> Categories { get; set; } = new List<Category>();

      public IMediaService MediaService => IvClient.CreateChannel<IMediaService>();

      public IMediaContentService MediaContentService => IvClient.CreateChannel<IMediaContentService>();

      public IMediaVersionService MediaVersionService => IvClient.CreateChannel<IMediaVersionService>();

      public IUploadService UploadService => IvClient.CreateChannel<IUploadService>();

      public IVaultService VaultService => IvClient.CreateChannel<IVaultService>();

      public IMetadataDefinitionService MetadataDefinitionService => IvClient.CreateChannel<IMetadataDefinitionService>();

      public ICategoryService CategoryService => IvClient.CreateChannel<ICategoryService>();
   }
}
