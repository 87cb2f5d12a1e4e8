/*
 * Manages which media storage types are registered through the media content repository. IsNeeded
 * keeps the step required until Azure blob or disk storage is registered. CreateModel merges a
 * fixed list of known storage types with the registered ones into view models sorted by descending
 * priority, and asks whether each registered type holds content. PerformStep walks the posted rows
 * and unregisters, re-registers or registers each one. Per-row failures go into ModelState, and a
 * cache event is raised afterwards so cached storage lists pick up the changes.
 */
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Lib;
using QuasaRo.UI.Mvc.Areas.Setup.Models;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Common.DbEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.Data.SqlClient;

namespace QuasaRo.UI.Mvc.Areas.Setup.Steps
{
    public class ConfigureStorageStep : SetupStep
    {
        /// <summary>
        /// Assembly-qualified type strings. They are compared with stored types by exact string
        /// equality, so spelling and spacing must match what the repository holds.
        /// </summary>
        internal const string AzureBlobMediaStorage = "QuasaRo.Core.Azure.AzureBlobMediaStorage,QuasaRo.Core.Azure";
        internal const string DiskStorage = "QuasaRo.Core.Storage.DiskStorage.DiskStorage,QuasaRo.Core.Storage";
        internal const string SmallMediaStorage = "QuasaRo.Core.Storage.SmallMediaStorage.SmallMediaStorage,QuasaRo.Core.Storage";
        internal const string YouTubeMediaStorage = "QuasaRo.Core.YouTube.Storage.YouTubeMediaStorage,QuasaRo.Core.YouTube";
        internal const string VidispineMediaStorage = "QuasaRo.Core.Vidispine.Storage.VidispineMediaStorage,QuasaRo.Core.Vidispine";
        internal const string FolderStorage = "QuasaRo.Core.Storage.FolderStorage.FolderStorage,QuasaRo.Core.Storage";
        internal const string MediaServiceStorage = "QuasaRo.Core.AzureMediaServices.MediaServiceStorage,QuasaRo.Core.AzureMediaServices";
        internal const string LantavanPlayStorage = "QuasaRo.Core.Lantavan.Play.LantavanPlayStorage,QuasaRo.Core.Lantavan.Play";


        public override bool IsNeeded()
        {
            var storage = IVObjectFactory.GetInstance<IMediaContentRepository>();
            var registeredStorageProviders = storage.GetAllStorageTypes();

            // With only YouTube registered this returns true; once disk or Azure blob storage is
            // registered it returns false.
            return !registeredStorageProviders.Any(m => string.Equals(m.Type, AzureBlobMediaStorage) || string.Equals(m.Type, DiskStorage));
        }

        public override void PerformStep(Controller controller, Models.SetupModel model)
        {
            var repository = IVObjectFactory.GetInstance<IMediaContentRepository>();
            var registeredStorageProviders = repository.GetAllStorageTypes();
            // The index i is kept so each error can be keyed to the matching form row.
            for (var i = 0; i < model.MediaStorages.Count; i++)
            {
                var mediaStorageViewModel = model.MediaStorages[i];
                try
                {
                    if (mediaStorageViewModel.MediaStorageTypeId > 0)
                    {
                        // Single throws if the posted id is not among the registered types; the
                        // catch below reports that on this row.
                        var registeredStorage = registeredStorageProviders.Single(m => m.MediaStorageTypeId == mediaStorageViewModel.MediaStorageTypeId);
                        if (!mediaStorageViewModel.Enabled)
                        {
                            repository.UnregisterMediaStorageType(registeredStorage.MediaStorageTypeId);
                            continue;
                        }

                        // A priority change is applied by registering the existing type again with
                        // the new priority; continue skips the registration below.
                        if (registeredStorage.Priority != mediaStorageViewModel.Priority)
                        {
                            repository.RegisterMediaStorageType(registeredStorage.Type, mediaStorageViewModel.Priority);
                            continue;
                        }
                    }
                    // Reached by new rows (id 0) and by registered, enabled rows whose priority is
                    // unchanged. Those registered rows are registered again with the same
                    // priority.
                    if (mediaStorageViewModel.Enabled)
                    {
                        repository.RegisterMediaStorageType(mediaStorageViewModel.Type, mediaStorageViewModel.Priority);
                    }
                }
                catch(Exception ex)
                {
                    // A key such as "MediaStorages[2].Enabled" attaches the message to that row's
                    // checkbox.
                    controller.ModelState.AddModelError(string.Format("MediaStorages[{0}].Enabled", i), string.Format("Cannot update storage for type '{0}'({1}). {2}", mediaStorageViewModel.Type, mediaStorageViewModel.MediaStorageTypeId, ex.Message));
                }
            }
            // as MediaStorageService does: the cached active storages learn of the registrations
            CacheEventHub.Instance.Notify(this, CacheEventType.MediaStorageModified);
        }

        public override SetupModel CreateModel()
        {
            var setupModel = base.CreateModel();

            var repository = IVObjectFactory.GetInstance<IMediaContentRepository>();

            var registeredStorageProviders = repository.GetAllStorageTypes();

            setupModel.MediaStorages = GetMediaStorageViewModelList(registeredStorageProviders);

            foreach (var mediaStorage in setupModel.MediaStorages)
            {
                // Only registered rows have an id the repository can be asked about.
                if (mediaStorage.MediaStorageTypeId > 0)
                {
                    try
                    {
                        mediaStorage.HasMediaItems = repository.HasContent(mediaStorage.MediaStorageTypeId);
                    }
                    catch (Exception ex)
                    {
                        // Only a SqlException whose message contains the lowercase word "timeout"
                        // is tolerated; HasMediaItems then stays unknown (null). Any other failure
                        // is rethrown and aborts CreateModel.
                        var sqlException = ex.FindException<SqlException>();
                        if (sqlException?.Message.Contains("timeout") ?? false)
                        {
                            mediaStorage.HasMediaItems = null;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }

            return setupModel;
        }

        private List<MediaStorageViewModel> GetMediaStorageViewModelList(List<DbMediaStorageType> dbMediaStorageTypes)
        {
            // Known types start unregistered and disabled; FolderStorage has no priority set, so
            // it gets 0 and sorts below the others unless registered.
            var mediaStorages = new List<MediaStorageViewModel>
            {
                new MediaStorageViewModel(){ Type = LantavanPlayStorage, Priority = 35},
                new MediaStorageViewModel(){ Type = MediaServiceStorage, Priority = 30},
                new MediaStorageViewModel(){ Type = VidispineMediaStorage, Priority = 25},
                new MediaStorageViewModel(){ Type = YouTubeMediaStorage, Priority = 20},
                new MediaStorageViewModel(){ Type = AzureBlobMediaStorage, Priority = 15},
                new MediaStorageViewModel(){ Type = SmallMediaStorage, Priority = 10},
                new MediaStorageViewModel(){ Type = DiskStorage, Priority = 2},
                new MediaStorageViewModel(){ Type = FolderStorage}
            };

            foreach (var dbMediaStorageType in dbMediaStorageTypes)
            {
                // Each stored type fills the known row with the same type that is still unfilled.
                // Unknown types, or a second record of a known type, become their own rows.
                var storageViewModel = mediaStorages.SingleOrDefault(m => m.Type == dbMediaStorageType.Type && m.MediaStorageTypeId == 0);
                if (storageViewModel == null)
                {
                    mediaStorages.Add(new MediaStorageViewModel(dbMediaStorageType));
                }
                else
                {
                    storageViewModel.MediaStorageTypeId = dbMediaStorageType.MediaStorageTypeId;
                    storageViewModel.Priority = dbMediaStorageType.Priority;
                    storageViewModel.Enabled = true;
                }
            }

            // Descending priority: 35, 30, 25 and so on down to 0. List.Sort is unstable, so rows
            // with equal priority may appear in any order.
            mediaStorages.Sort((a, b) => b.Priority.CompareTo(a.Priority));

            return mediaStorages;
        }
    }
}
