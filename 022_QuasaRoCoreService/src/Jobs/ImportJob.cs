/*
 * Scheduled job that imports files from blob storage containers into vaults. The list of import
 * settings is read from the application settings. For each entry, the container's blobs are
 * registered as uploads through read-only SAS links. Each blob is stored as a new asset, or
 * matched by file name to an existing asset to become its new version. A blob is deleted from the
 * container only after its import succeeds. Otherwise the error is logged and the blob stays for a
 * later run. Services and the list of all vault ids are resolved once, when the class is first
 * used.
 */
using Azure.Storage.Blobs;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Scheduler;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Entities;
using QuasaRo.Core.DataAccess.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuasaRo.Core.Service.Jobs
{
    public class ImportJob : ScheduledJob2Base
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ImportJob));
        private static readonly IUpload Upload = IVObjectFactory.GetInstance<IUpload>();
        private static readonly IMediaContentService MediaContentService = IVObjectFactory.GetInstance<IMediaContentService>();
        private static readonly IMediaService MediaService = IVObjectFactory.GetInstance<IMediaService>();
        private static readonly IMediaVersionService MediaVersionService = IVObjectFactory.GetInstance<IMediaVersionService>();
        private static readonly IMediaVersionRepository MediaVersionRepository = IVObjectFactory.GetInstance<IMediaVersionRepository>();
        private static readonly IMediaItemRepository MediaItemRepository = IVObjectFactory.GetInstance<IMediaItemRepository>();

        /// <summary>
        /// Captured once at type initialisation; vaults created later are not in this list for the
        /// lifetime of the process.
        /// </summary>
        private static readonly int[] VaultIds = IVObjectFactory.GetInstance<IVaultRepository>().GetAll().Select(v => v.VaultId).ToArray();


        public override void Run(ICancellationToken cancellationToken)
        {
            var config = ImportJobConfigFactory.LoadConfig();

            // A missing or empty settings list makes the run do nothing.
            if (config == null || config.Count <= 0)
            {
                return;
            }

            foreach (var importJobConfig in config)
            {
                cancellationToken.ThrowIfCancellationRequested();
                RunImport(importJobConfig, cancellationToken);
            }
        }

        private void RunImport(ImportJobConfig config, ICancellationToken cancellationToken)
        {
            var blobContainer = new BlobServiceClient(config.StorageAccountConnectionString).GetBlobContainerClient(config.SourceContainerName);
            var exists = blobContainer.Exists();
            // Exists may return null, so any result other than a definite true counts as missing.
            if (exists?.Value != true)
            {
                Log.Warn($"Missing import container {config.SourceContainerName}, cannot continue");
                return;
            }

            foreach (var blobItem in blobContainer.GetBlobs())
            {
                cancellationToken.ThrowIfCancellationRequested();

                Uri sasUri = null;
                try
                {
                    // The read link expires ten hours after it is generated.
                    sasUri = blobContainer.GetBlobClient(blobItem.Name).GenerateSasUri(global::Azure.Storage.Sas.BlobSasPermissions.Read, DateTimeOffset.UtcNow.AddHours(10));
                    var uploadContentId = Upload.CreateFromBlobStorage(sasUri);
                    // Matching ignores case. A null AssetIdentifier throws here, and so does any
                    // value other than none or filename; both are caught below, so the blob is
                    // logged and left in place.
                    switch (config.AssetIdentifier.ToLower())
                    {
                        case "none":
                            ImportWithoutIdentifier(uploadContentId, blobItem, config);
                            break;
                        case "filename":
                            ImportByFilename(uploadContentId, blobItem, config);
                            break;
                        default:
                            throw new ApplicationException("The ImportJob configuration has an invalid AssetIdentifier!");
                    }
                    // Reached only if the import did not throw, so failed blobs remain for retry.
                    blobContainer.DeleteBlob(blobItem.Name);
                }
                catch (Exception ex)
                {
                    // GetLeftPart(UriPartial.Path) drops the query string, so the SAS token is not
                    // written to the log.
                    Log.Error($"Failed to import blob {blobItem.Name} from container {config.SourceContainerName} using sasUri {sasUri?.GetLeftPart(UriPartial.Path)}", ex);
                }
            }
        }

        private MediaItem ImportWithoutIdentifier(UploadContentId uploadContentId, Azure.Storage.Blobs.Models.BlobItem blobItem, ImportJobConfig config)
        {
            return StoreAsset(uploadContentId.ToString(), blobItem.Name, config);
        }

        private MediaItem ImportByFilename(UploadContentId uploadContentId, Azure.Storage.Blobs.Models.BlobItem blobItem, ImportJobConfig config)
        {
            MediaItem mediaItem = null;

            IList<DbMediaItem> dbMediaItems;
            {
                // Searches current versions by the blob name, either in the target vault alone or
                // in every vault known at startup.
                var query = new FindDbMediaItemQuery
                {
                    VaultsToSearch = config.ScanAssetsInTargetVaultOnly ? new int[] { config.TargetVaultId } : VaultIds,
                    VersionFilter = QuasaRo.Common.Data.Query.VersionFilter.Current,
                    SearchString = blobItem.Name,
                };
                dbMediaItems = MediaItemRepository.Find(query);
            }

            // The search string can also match other names, so an item counts as a match only if
            // its version name equals the blob name exactly.
            var matchedDbMediaItemId = dbMediaItems.FirstOrDefault(itm => itm.MediaVersion.Name == blobItem.Name)?.MediaItemId;

            if (matchedDbMediaItemId == null)
            {
                mediaItem = StoreAsset(uploadContentId.ToString(), blobItem.Name, config);
            }
            else
            {
                DbMediaItem mi = null;
                MediaVersion newVersion = null;
                int? newVersionId = null;
                try
                {
                    mi = MediaItemRepository.GetMediaItem(matchedDbMediaItemId.Value) ?? throw new ApplicationException($"Could not retrieve DbMediaItem with id: {matchedDbMediaItemId.Value}!");
                    mediaItem = mi.ToMediaItem();

                    // Versions of the matched item that carry the same name, used below to detect
                    // identical content.
                    var matchingDbMediaVersions = dbMediaItems.Where(itm => itm.MediaItemId == matchedDbMediaItemId).Select(itm => itm.MediaVersion).Where(ver => ver.Name == blobItem.Name);

                    newVersion = MediaContentService.StoreContentAsNewVersion(uploadContentId.ToString(), blobItem.Name, null, matchedDbMediaItemId.Value);
                    // The stored version is reloaded to get its content hash.
                    var dbVersion = MediaVersionRepository.Get(newVersion.Id, false) ?? throw new ApplicationException("");
                    newVersionId = newVersion.Id;
                    // If an existing version with the same name already has this content hash, the
                    // new version is deleted and the existing one is used instead.
                    var duplicatedVersion = matchingDbMediaVersions.FirstOrDefault(v => v.ContentHashId == dbVersion.ContentHashId);
                    if (duplicatedVersion != null)
                    {
                        MediaVersionRepository.Delete(newVersionId.Value);
                        newVersionId = duplicatedVersion.Id;
                    }
                    // Clearing this stops the catch block from deleting the version. From here on,
                    // the new version has either already been deleted as a duplicate or is the one
                    // being made current.
                    newVersion = null;

                    // SetCurrent is called only when the chosen version differs from the item's
                    // current version.
                    if (mi.CurrentVersionId != newVersionId)
                    {
                        MediaVersionService.SetCurrent(newVersionId.Value);
                        Log.Info($"New version was set (version id: {newVersionId.Value}) for '{blobItem.Name}' (item id: {mi.MediaItemId}) in vault {config.TargetVaultId}");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"Setting a new version for '{blobItem.Name}' (item id: {mi?.MediaItemId}) failed!");
                    // Only a version created by this call that has not been handled above is
                    // removed.
                    if (newVersion != null && newVersionId != null)
                    {
                        MediaVersionRepository.Delete(newVersionId.Value);
                    }
                    throw ex;
                }
            }
            return mediaItem;
        }

        private MediaItem StoreAsset(string uploadContentId, string blobName, ImportJobConfig config)
        {
            MediaItem asset = null;
            try
            {
                // The item is stored first so that its duplicate version ids can be looked up; it
                // is removed again below if the import is skipped.
                asset = MediaContentService.StoreContentInVault(uploadContentId, blobName, null, config.TargetVaultId);

                var skipImport = false;
                {
                    var mediaItemData = MediaItemRepository.Find(new FindDbMediaItemQuery
                    {
                        MediaItemId = new[] { asset.Id },
                        PopulateDuplicateVersionId = true,

                    }).FirstOrDefault();
                    // Duplicates are checked only when the configuration forbids them and the
                    // stored version reports duplicate versions.
                    if (!config.AllowDuplicateAssets && mediaItemData.MediaVersion.DuplicateVersionId.Any())
                    {
                        var mediaVersionData = MediaVersionRepository.Get(mediaItemData.MediaVersion.DuplicateVersionId);

                        // The import is skipped if any item owning a duplicate version lies in the
                        // vaults searched.
                        skipImport = MediaItemRepository.Find(new FindDbMediaItemQuery
                        {
                            MediaItemId = mediaVersionData.Select(v => v.MediaItemId).Distinct().ToList(),
                            VaultsToSearch = config.ScanAssetsInTargetVaultOnly ? new int[] { config.TargetVaultId } : VaultIds
                        }).Any();
                    }
                }
                if (config.AllowDuplicateAssets || !skipImport)
                {
                    MediaService.Save(new[] { asset }, MediaServiceSaveOptions.Metadata);
                    Log.Info($"Stored {blobName} in vault {config.TargetVaultId} as media item {asset.Id}");
                }
                else
                {
                    // A skipped asset is deleted, yet it is still returned to the caller.
                    MediaItemRepository.DeleteItems(new[] { asset.Id }, false);
                }

                return asset;
            }
            catch (Exception ex)
            {
                // Any failure after the item was created removes that item before the exception is
                // rethrown.
                if (asset != null)
                {
                    Log.Info($"Deleting media item {asset.Id}");
                    MediaService.DeleteMediaItem(asset.Id);
                }
                throw ex;
            }
        }
    }
}
