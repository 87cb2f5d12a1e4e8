/*
 * An MVC admin controller for registered media storage types. It lists the storage types with
 * cache statistics, changes their priorities, and registers or unregisters types. It can also
 * queue batch jobs that migrate, move, delete or purge content between storages. Each GET action
 * builds a view model and passes it through PopulateStorageTypeModel, which fills the storage type
 * list and, on request, the per-storage item counts. Each job-starting POST checks its input, may
 * block while a move job is running, stores a serialized batch job, triggers the job runner and
 * redirects to the batch job list. Successful changes to a storage type are announced through
 * CacheEventHub so that cached storage data can be refreshed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using QuasaRo.Abstractions;
using QuasaRo.Common;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.AzureMediaServices;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Jobs;
using QuasaRo.Core.Lantavan.Play;
using QuasaRo.Core.Lantavan.Play.Jobs;
using QuasaRo.Core.Service;
using QuasaRo.Core.Service.Jobs;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
    /// <summary>
    /// Gets its repositories and cache lazily from the IVObjectFactory container instead of through
    /// its constructor. Each dependency is resolved on first use and then kept for the life of this
    /// controller instance.
    /// </summary>
    public class MediaStorageController: UtilityController
    {
        private IMediaContentRepository _mediaContentRepository;
        private IMediaContentRepository MediaContentRepository { get { return _mediaContentRepository ?? (_mediaContentRepository = IVObjectFactory.GetInstance<IMediaContentRepository>()); } }
        private IApplicationInstanceCache _applicationInstance;
        protected IApplicationInstanceCache ApplicationInstance { get { return _applicationInstance ?? (_applicationInstance = IVObjectFactory.GetInstance<IApplicationInstanceCache>()); } }
        private IBatchJobRepository _batchJobRepository;
        private IBatchJobRepository BatchJobRepository { get { return _batchJobRepository ?? (_batchJobRepository = IVObjectFactory.GetInstance<IBatchJobRepository>()); } }
        /// <summary>
        /// Returns the first MoveDataFromStorageToAnotherStorageBatchJob that is Running, or null
        /// if there is none. Each read queries the repository again, so two reads in one request
        /// can see different results.
        /// </summary>
        private DbBatchJob RunningJob
        {
            get { return BatchJobRepository.GetJobs<MoveDataFromStorageToAnotherStorageBatchJob>(BatchJobStatus.Running).FirstOrDefault(); }
        }
        /// <summary>
        /// Shows the storage overview. If an id is given, only that storage type has its item count
        /// computed, because counting can be slow.
        /// </summary>
        [HttpGet]
        public ActionResult Index(int? id)
        {
            // Casts to the concrete cache class because the reload counters and system format
            // counts are only on ApplicationInstanceCache. Any other registered implementation
            // makes this cast throw InvalidCastException.
            var appCache = ((ApplicationInstanceCache)ApplicationInstance);
            var model = new MediaStorageViewModel 
            { 
                ActiveMediaStorages = ApplicationInstance.ActiveMediaStorages.ToList(), 
                CacheStats =
                    new ApplicationInstanceCacheStats
                    {
                        NoOfApplicationCacheInstances = ApplicationInstanceCache.NoOfApplicationInstanceCaches,
                        NoOfOriginalFormatReloads = ApplicationInstanceCache.NoOfOriginalFormatReloads,
                        NoOfMediaAnalyzerReloads = appCache.NoOfMediaAnalyzerReloads,
                        NoOfMediaConverterReloads = appCache.NoOfMediaConverterReloads,
                        NoOfMediaStorageReloads = appCache.NoOfMediaStorageReloads,
                        NoOfTypeRegistrationReloads = ApplicationInstanceCache.NoOfTypeRegistrationReloads,
                        NoOfGlobalRoleHelperReloads = ApplicationInstanceCache.NoOfGlobalRoleHelperReloads,

                        SystemFormatCacheCount = appCache.SystemFormatCount,
                        SystemFormatCacheMaxCount = appCache.SystemFormatMaxCount
                    }
            };
            if (id.HasValue)
            {
                model.PopulateStorageCountForId = new List<int> { id.Value };
            }
            PopulateStorageTypeModel(model);
            return View(model);
        }

        /// <summary>
        /// Fills RegisteredStorageTypes, sorted by descending priority, and then loads item counts
        /// only for the ids in PopulateStorageCountForId. For move-type models the source storage
        /// id is added to that list, so its count is always shown.
        /// </summary>
        private void PopulateStorageTypeModel(IStorageTypeModel model)
        {
            model.RegisteredStorageTypes = MediaContentRepository.GetAllStorageTypes().OrderByDescending(c => c.Priority).Select(i => new MediaStorageTypeViewModel(i)).ToList();
            foreach (var converterType in model.RegisteredStorageTypes)
            {
                // -1 marks a count that was not loaded, so every type starts as not counted until
                // the loop below counts it.
                converterType.NumberOfMedia = -1;
            }

            var moveStorageModel = model as IMoveContentStorageTypeModel;
            if (moveStorageModel != null)
            {
                if (moveStorageModel.FromStorageTypeId >= 0)
                {
                    if (model.PopulateStorageCountForId == null)
                    {
                        model.PopulateStorageCountForId = new List<int>();
                    }
                    // FirstOrDefault returns 0 when no match exists, so the source id is appended
                    // only if it is missing. For example, with list [4] and source 7 the list
                    // becomes [4, 7], and with source 4 it stays [4]. A source id of 0 always
                    // passes this check.
                    if (model.PopulateStorageCountForId.FirstOrDefault(i => i == moveStorageModel.FromStorageTypeId) == 0)
                    {
                        model.PopulateStorageCountForId.Add(moveStorageModel.FromStorageTypeId);
                    }
                }
            }
            if (model.PopulateStorageCountForId != null && model.PopulateStorageCountForId.Count > 0)
            {
                foreach (var id in model.PopulateStorageCountForId)
                {
                    // Ids that match no registered storage type are skipped without error.
                    var converter = model.RegisteredStorageTypes.FirstOrDefault(s => s.MediaStorageTypeId == id);
                    if (converter != null)
                    {
                        try
                        {
                            converter.NumberOfMedia = MediaContentRepository.GetNoOfStoredItems(id);
                        }
                        catch (Exception ex)
                        {
                            // A SqlException somewhere in the exception chain whose message
                            // contains "timeout" is turned into Int32.MaxValue, so a very large
                            // storage still renders. Any other failure is rethrown and fails the
                            // request.
                            if (ex.FindException<System.Data.SqlClient.SqlException>()?.Message.Contains("timeout") == true)
                            {
                                converter.NumberOfMedia = Int32.MaxValue;
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves only priority changes. Each posted storage type is matched by id against the
        /// database list, and a type is written and announced only when its priority differs.
        /// Posted ids that no longer exist are ignored.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Index(MediaStorageViewModel model)
        {
            if (ModelState.IsValid)
            {
                var storageTypes = MediaContentRepository.GetAllStorageTypes();
                foreach (var converterType in model.RegisteredStorageTypes)
                {
                    var convType = storageTypes.FirstOrDefault(m => m.MediaStorageTypeId == converterType.MediaStorageTypeId);
                    if (convType != null)
                    {
                        if (converterType.Priority != convType.Priority)
                        {
                            convType.Priority = converterType.Priority;
                            MediaContentRepository.UpdateMediaStorageType(convType);
                            // Sends one cache notification per changed storage type, each carrying
                            // that type's id.
                            CacheEventHub.Instance.Notify(this, CacheEventType.MediaStorageModified, convType.MediaStorageTypeId);
                        }
                    }
                }
                return RedirectToAction("Index");
            }
            // Rebuilds the lists that were not posted back, so the invalid form can be shown
            // again.
            PopulateStorageTypeModel(model);
            return View(model);
        }

        public ActionResult Add()
        {
            var model = new MediaStorageTypeViewModel();
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Add(MediaStorageTypeViewModel model)
        {
            if (ModelState.IsValid)
            {
                try
                {
                    // Any failure here, from a null instance, type loading or registration, is
                    // caught below and shown as an error on the Type field instead of escaping.
                    var instance = ActivatorUtil.CreateInstance<IMediaStorage>(model.Type);
                    if (instance == null)
                    {
                        throw new QuasaRoException("The supplied type does not implement the " + typeof(IMediaStorage).Name + " interface");
                    }
                    // Stores the name in assembly-unqualified form, the same form that the migrate
                    // actions compare against.
                    model.Type = instance.GetType().AssemblyUnqualifiedName();
                    MediaContentRepository.RegisterMediaStorageType(model.Type, model.Priority);
                    CacheEventHub.Instance.Notify(this, CacheEventType.MediaStorageCreated);
                    return RedirectToAction("Index");
                }
                catch (Exception ex)
                {
                    ModelState.AddModelError("Type", ex.Message);
                }
            }
            return View(model);
        }

        /// <summary>
        /// Prepares an Azure-to-Play migration from storage id. The target is the storage type with
        /// the highest priority, which must be LantavanPlayStorage. First() throws if no storage
        /// types are registered.
        /// </summary>
        public ActionResult MigrateAzureMediaToPlay(int id)
        {
            var model = new MigrateAzureMediaToPlayViewModel { FromStorageTypeId = id };
            PopulateStorageTypeModel(model);
            var playMediaStorageType = model.RegisteredStorageTypes.OrderByDescending(r => r.Priority).First();
            var playTypeName = typeof(LantavanPlayStorage).AssemblyUnqualifiedName();
            // Compares full type name strings, so the check only passes if the registered name has
            // exactly the form that AssemblyUnqualifiedName produces.
            if (playMediaStorageType.Type != playTypeName)
            {
                throw new QuasaRoException(String.Format("The highest priority storage must be an {0}. Currently {1} has highest priority {2}. Fix this before continuing.", playTypeName, playMediaStorageType.Type, playMediaStorageType.Priority));
            }

            model.ToStorageTypeId = playMediaStorageType.MediaStorageTypeId;
            return View(model);
        }

        /// <summary>
        /// Same setup as MigrateAzureMediaToPlay, but the highest priority storage must be
        /// MediaServiceStorage, and that storage becomes the target.
        /// </summary>
        public ActionResult MigrateVidispineToAzureMedia(int id)
        {
            var model = new MigrateVidispineToAzureMediaViewModel { FromStorageTypeId = id };
            PopulateStorageTypeModel(model);
            var azureMediaStorageType = model.RegisteredStorageTypes.OrderByDescending(r => r.Priority).First();
            var azureMediaTypeName = typeof(MediaServiceStorage).AssemblyUnqualifiedName();
            if (azureMediaStorageType.Type != azureMediaTypeName)
            {
                throw new QuasaRoException(String.Format("The highest priority storage must be an {0}. Currently {1} has highest priority {2}. Fix this before continuing.", azureMediaTypeName, azureMediaStorageType.Type, azureMediaStorageType.Priority));
            }

            model.ToStorageTypeId = azureMediaStorageType.MediaStorageTypeId;
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult MigrateAzureMediaToPlay(MigrateAzureMediaToPlayViewModel model)
        {
            int[] mediaVersionIds = null;
            try
            {
                // Errors from parsing the comma-separated id lists go into ModelState under their
                // field names, so both lists are checked before the method decides what to return.
                mediaVersionIds = model.MediaVersionIdString.ToIntArray(',');
            }
            catch (Exception e)
            {
                ModelState.AddModelError("MediaVersionIdString", e);
            }
            int[] mediaItemIds = null;
            try
            {
                mediaItemIds = model.MediaItemIdString.ToIntArray(',');
            }
            catch (Exception e)
            {
                ModelState.AddModelError("MediaItemIdString", e);
            }

            if (!ModelState.IsValid)
            {
                PopulateStorageTypeModel(model);
                return View(model);
            }
            if (!model.Confirmed)
            {
                // verify again before starting
                ModelState.Clear();
                model.Confirmed = true;
                PopulateStorageTypeModel(model);
                return View(model);
            }

            // The parsed id arrays and MoveNoOfItems are passed to the job unchanged, so how it
            // treats empty or zero values is up to the job.
            var job = new MigrateAzureMediaToPlayBatchJob
            {
                Configuration = new MigrateAzureMediaToPlayBatchJobConfiguration
                {
                    FromAzureMediaStorageId = model.FromStorageTypeId,
                    ToPlayStorageId = model.ToStorageTypeId,
                    MaxNoOfRecords = model.MoveNoOfItems,
                    ReportOnly = model.ReportOnly,
                    RemoveOldAzureMediaServiceVersion = model.RemoveOldAzureMediaServiceVersion,
                    MediaVersionId = mediaVersionIds,
                    MediaItemId = mediaItemIds
                }
            };
            var batchRepository = IVObjectFactory.GetInstance<IBatchJobRepository>();
            // The job record must be stored before the runner is triggered, so that
            // BatchJobExecutingJob can find it when it runs.
            var batchJob = job.SerializeToNewDbBatchJob();
            batchRepository.Create(batchJob);

            var engine = IVObjectFactory.GetInstance<IScheduledJobEngine>();
            engine.TriggerJob("BatchJobExecutingJob");

            return RedirectToAction("Index", "BatchJob");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult MigrateVidispineToAzureMedia(MigrateVidispineToAzureMediaViewModel model)
        {
            int[] mediaVersionIds = null;
            try
            {
                mediaVersionIds = model.MediaVersionIdString.ToIntArray(',');
            }
            catch (Exception e)
            {
                ModelState.AddModelError("MediaVersionIdString", e);
            }
            int[] mediaItemIds = null;
            try
            {
                mediaItemIds = model.MediaItemIdString.ToIntArray(',');
            }
            catch (Exception e)
            {
                ModelState.AddModelError("MediaItemIdString", e);
            }

            if (!ModelState.IsValid)
            {
                PopulateStorageTypeModel(model);
                return View(model);
            }
            if (!model.Confirmed)
            {
                // verify again before starting
                ModelState.Clear();
                model.Confirmed = true;
                PopulateStorageTypeModel(model);
                return View(model);
            }

            var job = new MigrateVidispineVideoToAzureMediaBatchJob
            {
                Configuration = new MigrateVidispineVideoToAzureMediaBatchJobConfiguration
                {
                    FromVidispineStorageId = model.FromStorageTypeId,
                    ToAzureMediaStorageId = model.ToStorageTypeId,
                    MaxNoOfRecords = model.MoveNoOfItems,
                    ReportOnly = model.ReportOnly,
                    RemoveOldVidispineVersion = model.RemoveOldVidispineVersion,
                    MediaVersionId = mediaVersionIds,
                    MediaItemId = mediaItemIds
                }
            };
            var batchRepository = IVObjectFactory.GetInstance<IBatchJobRepository>();
            var batchJob = job.SerializeToNewDbBatchJob();
            batchRepository.Create(batchJob);

            var engine = IVObjectFactory.GetInstance<IScheduledJobEngine>();
            engine.TriggerJob("BatchJobExecutingJob");

            return RedirectToAction("Index", "BatchJob");
        }

        /// <summary>
        /// Shows the move form for source storage id. PopulateStorageTypeModel also loads the item
        /// count for that source.
        /// </summary>
        public ActionResult MoveContent(int id)
        {
            var model = new MoveContentViewModel { FromStorageTypeId = id };
            PopulateStorageTypeModel(model);
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult MoveContent(MoveContentViewModel model)
        {
            int[] mediaVersionIds = null;
            // A blank id list leaves mediaVersionIds null. Otherwise each comma-separated part is
            // trimmed and parsed, so "3, 5" gives [3, 5] and "3,,5" is reported as a field error.
            if (!String.IsNullOrWhiteSpace(model.MediaVersionIdString))
            {
                try
                {
                    mediaVersionIds = model.MediaVersionIdString.Split(',').Select(s => Int32.Parse(s.Trim())).ToArray();
                }
                catch (Exception e)
                {
                    ModelState.AddModelError("MediaVersionIdString", e);
                }
            }

            if (model.ToStorageTypeId == model.FromStorageTypeId)
            {
                ModelState.AddModelError("ToStorageTypeId", "You cannot select the same target as your source.");
            }

            // Only one running move job is allowed at a time. This checks the move job type, not
            // jobs of any other type.
            if (RunningJob != null)
            {
                ModelState.AddModelError("", $"Cannot start a Move Content job since there is already one running {RunningJob.Id}");
            }

            if (ModelState.IsValid && model.Confirmed)
            {
                var job = new MoveDataFromStorageToAnotherStorageBatchJob
                {
                    Configuration = new MoveDataFromStorageToAnotherStorageBatchJobConfiguration
                    {
                        FromMediaStorageId = model.FromStorageTypeId,
                        ToMediaStorageId = model.ToStorageTypeId,
                        ItemsToMove = model.MoveNoOfItems,
                        CopyOnly = model.CopyOnly,
                        OnlyProcessOriginals = model.OnlyProcessOriginals,
                        ClearConversions = model.ClearConversions,
                        MediaVersionId = mediaVersionIds
                    }
                };
                var batchRepository = IVObjectFactory.GetInstance<IBatchJobRepository>();
                var batchJob = job.SerializeToNewDbBatchJob();
                batchRepository.Create(batchJob);

                var engine = IVObjectFactory.GetInstance<IScheduledJobEngine>();
                engine.TriggerJob("BatchJobExecutingJob");

                return RedirectToAction("Index", "BatchJob");
            }
            PopulateStorageTypeModel(model);
            return View(model);
        }

        /// <summary>
        /// Single throws if the id matches no storage type, or more than one.
        /// </summary>
        public ActionResult Delete(int id)
        {
            var converter = new MediaStorageTypeViewModel(MediaContentRepository.GetAllStorageTypes().Single(m => m.MediaStorageTypeId == id));
            return View(converter);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(MediaStorageTypeViewModel model)
        {
            if (ModelState.IsValid)
            {
                MediaContentRepository.UnregisterMediaStorageType(model.MediaStorageTypeId);
                CacheEventHub.Instance.Notify(this, CacheEventType.MediaStorageModified, model.MediaStorageTypeId);
                return RedirectToAction("Index");
            }
            return View(model);
        }

        public ActionResult DeleteAllItems(int id)
        {
            var model = new MediaStorageTypeViewModel(MediaContentRepository.GetAllStorageTypes().Single(m => m.MediaStorageTypeId == id));
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult DeleteAllItems(MediaStorageTypeViewModel model)
        {
            if (model.MediaStorageTypeId == 0)
            {
                ModelState.AddModelError(nameof(model.MediaStorageTypeId), @"You must supply a media storage type id.");
            }

            // Blocks while a move job is running, because RunningJob only checks move jobs.
            if (RunningJob != null)
            {
                ModelState.AddModelError("", $"Cannot start a DeleteAllItems job since there is already one running {RunningJob.Id}");
            }

            if (ModelState.IsValid)
            {
                var job = new DeleteAllAssetsInStorageBatchJob
                {
                    Configuration = new DeleteAllAssetsInStorageBatchJobConfiguration
                    {
                        MediaStorageId = model.MediaStorageTypeId
                    }
                };
                var batchRepository = IVObjectFactory.GetInstance<IBatchJobRepository>();
                var batchJob = job.SerializeToNewDbBatchJob();
                batchRepository.Create(batchJob);

                var engine = IVObjectFactory.GetInstance<IScheduledJobEngine>();
                engine.TriggerJob("BatchJobExecutingJob");

                return RedirectToAction("Index", "BatchJob");
            }
            return View(model);
        }

        public ActionResult RemoveAllDeletedVersions(int id)
        {
            var model = new MediaStorageTypeViewModel(MediaContentRepository.GetAllStorageTypes().Single(m => m.MediaStorageTypeId == id));
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult RemoveAllDeletedVersions(MediaStorageTypeViewModel model)
        {
            if (model.MediaStorageTypeId == 0)
            {
                ModelState.AddModelError(nameof(model.MediaStorageTypeId), @"You must supply a media storage type id.");
            }

            if (RunningJob != null)
            {
                ModelState.AddModelError("", $"Cannot start a {nameof(RemoveAllDeletedVersionsInStorageBatchJob)} since there is already one running {RunningJob.Id}");
            }

            if (ModelState.IsValid)
            {
                var job = new RemoveAllDeletedVersionsInStorageBatchJob
                {
                    Configuration = new DeleteAllAssetsInStorageBatchJobConfiguration
                    {
                        MediaStorageId = model.MediaStorageTypeId
                    }
                };
                var batchRepository = IVObjectFactory.GetInstance<IBatchJobRepository>();
                var batchJob = job.SerializeToNewDbBatchJob();
                batchRepository.Create(batchJob);

                var engine = IVObjectFactory.GetInstance<IScheduledJobEngine>();
                engine.TriggerJob("BatchJobExecutingJob");

                return RedirectToAction("Index", "BatchJob");
            }
            return View(model);
        }

        /// <summary>
        /// Clears the system format cache on the concrete cache and returns to the overview, where
        /// SystemFormatCacheCount shows the result. This needs the same cast as Index.
        /// </summary>
        public ActionResult ClearSystemFormatCache()
        {
            var appCache = ((ApplicationInstanceCache)ApplicationInstance);
            appCache.ClearSystemFormatCache();
            return RedirectToAction("Index");
        }
    }

    /// <summary>
    /// Form model for the Azure-to-Play migration. FromStorageTypeId and ToStorageTypeId are set by
    /// the GET action and posted back. The id strings hold comma-separated integers that narrow the
    /// migration.
    /// </summary>
    public class MigrateAzureMediaToPlayViewModel : IMoveContentStorageTypeModel, IStorageTypeModel
    {
        public IList<MediaStorageTypeViewModel> RegisteredStorageTypes { get; set; }
        /// <summary>
        /// The storage type ids whose item counts PopulateStorageCountForId should load. Null or
        /// empty means no counts are loaded.
        /// </summary>
        public IList<int> PopulateStorageCountForId { get; set; }
        public int FromStorageTypeId { get; set; }
        public int ToStorageTypeId { get; set; }
        public bool RemoveOldAzureMediaServiceVersion { get; set; }
        public bool ReportOnly { get; set; }
        public int MoveNoOfItems { get; set; }
        /// <summary>
        /// False on the first post, which only shows the form again for a second check. Set to true
        /// by the controller so the next post queues the job.
        /// </summary>
        public bool Confirmed { get; set; }
        public string MediaVersionIdString { get; set; }
        public string MediaItemIdString { get; set; }
    }

    /// <summary>
    /// Form model for the Vidispine-to-Azure migration. Its fields follow
    /// MigrateAzureMediaToPlayViewModel, except for the flag that removes the old Vidispine
    /// version.
    /// </summary>
    public class MigrateVidispineToAzureMediaViewModel : IMoveContentStorageTypeModel, IStorageTypeModel
    {
        public IList<MediaStorageTypeViewModel> RegisteredStorageTypes { get; set; }
        public int FromStorageTypeId { get; set; }
        public int ToStorageTypeId { get; set; }
        public bool RemoveOldVidispineVersion { get; set; }
        public bool ReportOnly { get; set; }
        public int MoveNoOfItems { get; set; }
        public bool Confirmed { get; set; }
        public string MediaVersionIdString { get; set; }
        public string MediaItemIdString { get; set; }
        public IList<int> PopulateStorageCountForId { get; set; }
    }

    /// <summary>
    /// Form model for moving or copying content between two storage types. It takes only media
    /// version ids, no item ids.
    /// </summary>
    public class MoveContentViewModel : IMoveContentStorageTypeModel, IStorageTypeModel
    {
        public int FromStorageTypeId { get; set; }
        public int ToStorageTypeId { get; set; }
        public IList<MediaStorageTypeViewModel> RegisteredStorageTypes { get; set; }
        public bool Confirmed { get; set; }
        /// <summary>
        /// Passed to the job as ItemsToMove.
        /// </summary>
        public int MoveNoOfItems { get; set; }
        public bool CopyOnly { get; set; }
        public bool OnlyProcessOriginals { get; set; }
        public bool ClearConversions { get; set; }
        public string MediaVersionIdString { get; set; }
        public IList<int> PopulateStorageCountForId { get; set; }
    }

    /// <summary>
    /// Model for the overview page. It holds the active storage plugins, the cache statistics and
    /// the storage type list whose priorities are posted back to Index.
    /// </summary>
    public class MediaStorageViewModel : IStorageTypeModel
    {
        public IList<CorePluginInfo<IMediaStorage>> ActiveMediaStorages { get; set; }
        public ApplicationInstanceCacheStats CacheStats { get; set; }
        public IList<MediaStorageTypeViewModel> RegisteredStorageTypes { get; set; }
        public IList<int> PopulateStorageCountForId { get; set; }
    }
}
