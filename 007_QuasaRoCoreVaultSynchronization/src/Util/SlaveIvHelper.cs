using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using QuasaRo.Client;
using QuasaRo.Client.Configuration;
using QuasaRo.Common;
using QuasaRo.Common.CorePlugin;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Web.Caching;
using QuasaRo.Core.Common.Exceptions;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.VaultSynchronization.Models;
using QuasaRo.Core.DataExchangePlugin.Util;

namespace QuasaRo.Core.VaultSynchronization.Util {

   /// <summary>
   /// Helps synchronization from slave side.
   /// </summary>
   public class SlaveIvHelper : IvHelper<LocalMediaItem> {

      internal VaultSyncPluginConfiguration Config;
      private Vault _vault;
      private Dictionary<int, MetadataDefinition> _dictMetadataDefinitions;

      /// <summary>
      /// Deletions prepared by <see cref="PrepareFinalization"/>.
      /// </summary>
      public Action FinalizeSynchronization;

      public static readonly ILog Log = LogManager.GetLogger(typeof(SlaveIvHelper));

      /// <summary>
      /// Metadata definition holding the media item info of the master instance.
      /// </summary>
      public static MetadataDefinition MddVaultSyncOriginalMediaItemInfo { get; set; }

      /// <summary>
      /// Current client ignoring cache.
      /// </summary>
      internal override QuasaRo.Client.Client IvClient {
         get {
            // The client cache is disabled so that every query reads the current state of the
            // vault rather than data cached earlier in the run.
            var options = new QuasaRoClientOptions {ClientCache = {Disabled = true}};
            var clientChannel = new CoreClientChannelFactory(new GlobalAdminServiceContext());
            return new QuasaRo.Client.Client(options, HttpRuntimeObjectCache.Default, clientChannel);
         }
      }

      /// <summary>
      /// Initialize
      /// </summary>
      public SlaveIvHelper(VaultSyncPluginConfiguration config) : base(null) {
         Config = config;
         // MetadataDefinitions must be loaded before EnsureMetadataDefinition runs, because it
         // searches this list.
         MetadataDefinitions = MetadataDefinitionService.Find(new MetadataDefinitionQuery {
            Filter = new MetadataDefinitionFilter {
               MetadataDefinitionType = MetadataDefinitionTypes.SynchronizedUser
            }
         });
         // the definition below is a System one: without these a second run would create it again
         MetadataDefinitions.AddRange(MetadataDefinitionService.Find(new MetadataDefinitionQuery {Filter = new MetadataDefinitionFilter {MetadataDefinitionType = MetadataDefinitionTypes.System}}));
         MddVaultSyncOriginalMediaItemInfo = EnsureMetadataDefinition(new MetadataDefinition()
            {Name = "VaultSyncOriginalMediaItemInfo", MetadataType = MetadataTypes.LongString, MetadataDefinitionType = MetadataDefinitionTypes.System, Description = "VaultSync: MediaItemInfo in the master instance."});
         // Snapshot of all definitions taken at construction; definitions created later are not in
         // it.
         _dictMetadataDefinitions = IVObjectFactory.GetInstance<IMetadataDefinitionRepository>().GetAll().ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToMetadataDefinition());
      }

      /// <summary>
      /// Update MediaItems with current list of local VaultSync items and their remote details.
      /// </summary>
      public int UpdateMediaItems() {
         using (new BlockStopWatch(span => Log.Info(string.Format("MediaService.Find#local: {0} ms.", (long) span.TotalMilliseconds)))) {
            // EnsureDestinationVault must have set _vault before this call. Only current versions
            // are loaded, together with their sync metadata and categories, so the hashes can be
            // compared.
            MediaItems = MediaService.Find(new MediaItemQuery {
               Filter = new MediaItemFilter {VaultId = new List<int> {_vault.Id},
                  VersionFilter = VersionFilter.Current},
               Populate = new MediaItemPopulationQuery {
                  MediaVersion = true,
                  Metadata = new List<MetadataQuery> {
                     new MetadataQuery {Filter = new MetadataFilter {MetadataDefinitionType = MetadataDefinitionTypes.SynchronizedUser, IsNull = false}},
                     new MetadataQuery {Filter = new MetadataFilter {MetadataDefinitionType = MetadataDefinitionTypes.System, Name = "VaultSyncOriginalMediaItemInfo"}},
                  },
                  Categories = true
               }
            }).Select(m => new LocalMediaItem(m, this)).ToList();
         }
         return MediaItems.Count;
      }

      /// <summary>
      /// Find deleted media in vaultsync-vault trashcan and recover it if possible.
      /// </summary>
      /// <param name="remoteItem"></param>
      /// <returns></returns>
      public LocalMediaItem FindMediaInTrashcan(RemoteMediaItem remoteItem) {
         var repoMetadata = IVObjectFactory.GetInstance<IMetadataRepository>();
         // Only the first 50 deleted media are searched, so an item lying deeper in the trash is
         // not found and is uploaded again instead.
         var removedByVs = MediaService.GetDeletedMedia(0, 50)
            .Where(mi => mi.VaultId == _vault.Id)
            .Select(m => {
               var dbMds = repoMetadata.Get(m.VersionId).ToList();
               m.Metadata = dbMds.Select(dbMd => {
                  // Throws KeyNotFoundException if a stored metadata row refers to a definition
                  // that did not exist when the constructor filled the dictionary.
                  var newMetadata = Metadata.CreateInstance(_dictMetadataDefinitions[dbMd.MetadataDefinitionId]);
                  newMetadata.Value = dbMd.Value;
                  return newMetadata;
               }).ToList();
               return new LocalMediaItem(m, this);
            })
            .Where(lm => lm.RemoteMediaItemInfo != null && lm.RemoteMediaItemInfo.Id == remoteItem.MediaItem.Id).ToList();
         // If several trashed items match the remote id, the first one is restored.
         var mediaItem = removedByVs.FirstOrDefault();
         if (mediaItem != null) {
            MediaService.UndeleteMedia(mediaItem.MediaItem.Id);
         }
         return mediaItem;
      }

      /// <summary>
      /// Uploads a media item with all its metadata and categories. Returns the MediaId.
      /// </summary>
      /// <param name="remoteItem"></param>
      /// <param name="stream"></param>
      /// <returns></returns>
      public int UploadMedia(RemoteMediaItem remoteItem,  Stream stream) {
         var mediaItem = remoteItem.MediaItem;
         var media = mediaItem.MediaConversions[0];
         // A null fileId is not checked here, unlike in UploadNewMediaVersion.
         string fileId = UploadStream(stream);

         Log.Info(string.Format("Media was uploaded ({0}). Storing media in vault {1} (id: {2}).", fileId, _vault.Name, _vault.Id));
         var newMediaItem = MediaContentService.StoreContentInVault(fileId, mediaItem.Name, media.ContentType, _vault.Id);
         // IsProcessed is set so that the new item counts as handled in this run.
         var localItem =  new LocalMediaItem(newMediaItem, this) {IsProcessed = true};
         MediaItems.Add(localItem);
         UpdateMedia(remoteItem, localItem, MediaServiceSaveOptions.Metadata | MediaServiceSaveOptions.MarkAsOrganized);
         return newMediaItem.Id;
      }

      /// <summary>
      /// Uploads the media item of the <see cref="localMediaItemId"/> as a new media version with the data of <see cref="remoteItem"/>.
      /// </summary>
      /// <param name="remoteItem"></param>
      /// <param name="stream"></param>
      /// <param name="localMediaItemId"></param>
      public void UploadNewMediaVersion(RemoteMediaItem remoteItem, Stream stream, int localMediaItemId) {
         var mediaItem = remoteItem.MediaItem;
         var media = mediaItem.MediaConversions[0];
         string fileId = UploadStream(stream);
         if (fileId == null) {
            Log.Error("Upload of media failed, fileId=null!");
            return;
         }

         var newMediaVersion = MediaContentService.StoreContentAsNewVersion(fileId, mediaItem.Name, media.ContentType, localMediaItemId);
         // A minimal MediaItem is built from the new version, because StoreContentAsNewVersion
         // returns only the version.
         var localItem = new LocalMediaItem(new MediaItem { VersionId = newMediaVersion.Id, Id = newMediaVersion.MediaItemId, MediaVersion = newMediaVersion }, this) { IsProcessed = true };
         MediaItems.Add(localItem);
         UpdateMedia(remoteItem, localItem, MediaServiceSaveOptions.Metadata | MediaServiceSaveOptions.MarkAsOrganized);
      }

      /// <summary>
      /// Ensures the correct media version on the slave site such that the newest media version is used.
      /// This might be needed on the previously added media versions are no revert but rather added to the media versions stack.
      /// </summary>
      /// <param name="remoteItem"></param>
      public void EnsureCorrectMediaVersion(RemoteMediaItem remoteItem) {
         // Only runs when the remote item is its own current version; older remote versions never
         // change the local current version.
         if (remoteItem.MediaItem.CurrentVersionId != remoteItem.MediaItem.VersionId) {
            // The remote MediaItem is not the current version
            return;
         }

         var localMediaItem = MediaItems.FirstOrDefault(mi => mi.RemoteMediaItemInfo?.VersionId == remoteItem.MediaItem.VersionId);
         // Matching is on the remote version id stored locally. SetCurrent runs only when the
         // local version is not already current, so versions appended in a different order still
         // end up with the right one current.
         if (localMediaItem != null && localMediaItem.MediaItem.VersionId != localMediaItem.MediaItem.CurrentVersionId) {
            MediaVersionService.SetCurrent(localMediaItem.MediaItem.VersionId);
         }
      }

      private string UploadStream(Stream stream) {
         string fileId = null;
         // The source is buffered into a seekable MemoryStream and rewound before upload, since
         // the incoming stream may not support seeking. The whole file is held in memory.
         using (var seekableStream = new MemoryStream()) {
            stream.CopyTo(seekableStream);
            seekableStream.Position = 0;
            // fileId is still null here, so the upload always starts a new file.
            fileId = UploadService.UploadFileContent(seekableStream, fileId);
         }
         return fileId;
      }

      /// <summary>
      /// Update a media item with all its metadata and categories.
      /// </summary>
      /// <param name="remoteItem"></param>
      /// <param name="localItem"></param>
      /// <param name="options"></param>
      public void UpdateMedia(RemoteMediaItem remoteItem, LocalMediaItem localItem, MediaServiceSaveOptions options = MediaServiceSaveOptions.Default) {
         Log.Info($"Updating local item of remote item with id:{remoteItem.MediaItem.Id}, version id:{remoteItem.MediaItem.VersionId}...");

         if (remoteItem.CategoryHashCode != localItem.CategoryHashCode) {
            localItem.ApplyCategories(remoteItem);
            // Categories applied to the local item are saved in addition to its existing ones
            // instead of replacing them.
            options |= MediaServiceSaveOptions.KeepExistingCategories;
            options |= MediaServiceSaveOptions.Metadata | MediaServiceSaveOptions.Categories;
         }

         if (remoteItem.MetadataHashCode != localItem.MetadataHashCode) {
            localItem.ApplyMetadata(remoteItem, Config.Identifier);
            options |= MediaServiceSaveOptions.Metadata | MediaServiceSaveOptions.Categories;
         }

         // Remote info is refreshed even when neither hash differed, so the save records the
         // current remote id and version.
         localItem.RemoteMediaItemInfo = new RemoteMediaItemInfo(remoteItem);

         Log.Info("Saving media...");
         try {
            MediaService.Save(new List<MediaItem> {localItem.MediaItem}, options);
         } catch (WebException e) {
            // 5.37 needs .net framework 4.6 to use WebException.Data to access the response, hence using ugly casting instead
            Log.Error("### WebException ###");
            Log.Error(e);
            var innerEx = e.InnerException;
            while (innerEx != null) {
               Log.Error(innerEx);
               innerEx = innerEx.InnerException;
            }
            Log.Error("####################");
            var resp = e.Response as HttpWebResponse;
            // Only a 413 response is rethrown, which stops the run. Other web errors and
            // mandatory-metadata failures are logged and the item is skipped.
            if (resp != null && resp.StatusCode == HttpStatusCode.RequestEntityTooLarge) {
               throw new VaultSyncException("WebException during MediaService.Save()...", e);
            }
         } catch (Exception exception) {
            var mmEx = exception.InnerException as MandatoryMetadataException;
            if (mmEx != null) {
               Log.Error(string.Format("Slave item with Id={0} ['{1}'] could not be updated due to absence of mandatory metadata! {2}",
                  localItem.MediaItem.Id, localItem.MediaItem.Name, mmEx.Message));
            } else {
               Log.Error("Error during call to MediaService.Save()!", exception);
            }
         }
      }

      /// <summary>
      /// Update internal variable containing the vault for synchronized media items.
      /// </summary>
      /// <returns>Destination vault id.</returns>
      public int EnsureDestinationVault() {
         string description = "Synchronized vault: " + Config.SdkUser + "@" + Config.MasterIvUrl;
         // The vault is matched by name only. If several vaults share the identifier, the first
         // one returned is used.
         var vaultsNamedLikeVs = VaultService.Find(new VaultQuery()).Where(v => v.Name == Config.Identifier).ToList();
         if (!vaultsNamedLikeVs.Any()) {
            // create
            var vault = new Vault {
               Name = Config.Identifier,
               Description = description
            };
            // A vault is created only when no vault has the identifier as its name.
            _vault = VaultService.Save(vault, VaultServiceSaveOptions.Vault);
         } else {
            _vault = vaultsNamedLikeVs.First();
         }
         return _vault.Id;
      }

      private MetadataDefinition EnsureMetadataDefinition(MetadataDefinition metadataDefinition) {
         // A definition counts as existing only when both the name and the type match. The same
         // name with another type leads to a new definition.
         var found = MetadataDefinitions.FirstOrDefault(md => md.Name == metadataDefinition.Name && md.MetadataType == metadataDefinition.MetadataType);
         if (found == null) {
            // create
            found = new MetadataDefinition(metadataDefinition) {Id = 0, SourceMetadataDefinitions = null};
            found.Id = MetadataDefinitionService.Save(found);
         }
         return found;
      }

      /// <summary>
      /// Fetches a local (slave) instance corresponding to the given remote (master) instance. Remote details assigned to the
      /// the returned instance. Null if no local instance exists.
      /// </summary>
      /// <returns></returns>
      public LocalMediaItem FetchLocalMediaItem(MediaItem remoteMediaItem) {
         //LocalMediaItems were known by their Ids, which are also the MediaItemId of the version
         return MediaItems.FirstOrDefault(mi => mi.RemoteMediaItemInfo != null && mi.RemoteMediaItemInfo.Id == remoteMediaItem.Id && mi.RemoteMediaItemInfo.VersionId == remoteMediaItem.VersionId) 
            ?? MediaItems.FirstOrDefault(mi => mi.RemoteMediaItemInfo == null && mi.MediaItem.Id == remoteMediaItem.Id && mi.MediaItem.Name == remoteMediaItem.Name 
                                               && mi.MediaItem.MediaVersion.Created.Equals(remoteMediaItem.MediaVersion.Created) && mi.MediaItem.VersionId == remoteMediaItem.VersionId);
      }

      /// <summary>
      /// Prepare deletions which is applied when FinalizeSynchronization is called.
      /// </summary>
      public void PrepareFinalization(List<RemoteMediaItem> remoteMediaItems) {
         // Only the deletion work is captured here; nothing is deleted until the delegate runs.
         // MediaItems is read when it runs, so items added by uploads after this call are
         // included.
         FinalizeSynchronization = () => {
            var synchronizedLocalItems = MediaItems.Where(mi => mi.MediaItem.Metadata.Any(md => md.Name == "VaultSyncOriginalMediaItemInfo")).ToList();
            // Local items with no remote info, or without the original-info metadata, are always
            // deleted, even if they were never synchronized.
            List<int> ivItemsForDeletion = MediaItems.Where(mi => mi.RemoteMediaItemInfo == null || mi.MediaItem.Metadata.All(md => md.Name != "VaultSyncOriginalMediaItemInfo")).Select(mi => mi.MediaItem.Id).ToList();
            var remoteIds = remoteMediaItems.Select(rmi => rmi.MediaItem.Id).ToList();
            // Synchronized items whose remote id is no longer in the remote list are added too. An
            // empty remote list therefore marks every synchronized item for deletion.
            ivItemsForDeletion.AddRange(synchronizedLocalItems.Where(mi => mi.RemoteMediaItemInfo != null && !remoteIds.Contains(mi.RemoteMediaItemInfo.Id)).Select(mi => mi.MediaItem.Id));
            // DeleteMediaItems is called only when at least one id was collected.
            if (ivItemsForDeletion.Any()) {
               MediaService.DeleteMediaItems(ivItemsForDeletion);
            }
         };
      }
   }
}
