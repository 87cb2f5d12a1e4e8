/*
 * Runs a batch job that moves to the trash all media content held in one media storage. Execute
 * first checks that the storage exists and can delete content, then loads every content reference
 * in it. It collects the versions whose original format lives there and sets all their references
 * aside. The remaining references, converted contents of versions whose original is stored
 * elsewhere, are flagged deleted. The collected versions are then resolved to media items. An item
 * is deleted whole unless it has another version outside the set; in that case only the collected
 * version is flagged. ProgressHelper turns the six weighted steps, 10+15+15+20+20+20 = 100, into
 * one percentage for the logger.
 */
using System.Collections.Generic;
using System.Linq;

using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.DataAccess.Entities;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Jobs;

using JetBrains.Annotations;

namespace QuasaRo.Core.Service.Jobs
{
    [UsedImplicitly]
    public class DeleteAllAssetsInStorageBatchJob : BatchJob<DeleteAllAssetsInStorageBatchJobConfiguration>
    {

        public override string Execute(IBatchJobLogger logger, QuasaRo.Abstractions.ICancellationToken cancellationToken)
        {
            Common.Services.IApplicationInstanceCache applicationInstanceCache = IVObjectFactory.GetInstance<Common.Services.IApplicationInstanceCache>();
            // The storage must be among the active media storages; an unknown or inactive id fails
            // the job with an exception before anything is changed.
            CorePluginInfo<IMediaStorage> sourceStorage = applicationInstanceCache.ActiveMediaStorages.FirstOrDefault(m => m.Id == Configuration.MediaStorageId);

            if (sourceStorage == null)
            {
                throw new QuasaRoCoreException($"Cannot find Source MediaStorage plugin with id {Configuration.MediaStorageId}");
            }

            if (!sourceStorage.Instance.CanDeleteContent())
            {
                throw new QuasaRoCoreException($"Source MediaStorage {sourceStorage.Id} {sourceStorage.TypeName} cannot delete content. Move is not supported. Try setting CopyOnly to true.");
            }

            IMediaContentRepository mediaContentRepository = IVObjectFactory.GetInstance<IMediaContentRepository>();
            IList<DbMediaContentReference> references = mediaContentRepository.GetMediaContentReferencesInStore(new GetMediaContentReferencesInStoreRequest { MediaStorageTypeId = Configuration.MediaStorageId });

            // Kept for the summary, because the loops below shrink the list as they remove
            // entries.
            int originalReferencesCount = references.Count;

            ProgressHelper progress = new ProgressHelper();
            logger.UpdateProgress(progress.Progress, $"Deleting {references.Count} contents from storage {sourceStorage.TypeName}({sourceStorage.Id})");

            //====================================

            //Dont delete original contents
            progress.StartStep(10, references.Count);
            // Keys are the ids of versions that have their original content in this storage; only
            // key presence is read, never the bool value.
            var originalVersionIds = new Dictionary<int, bool>();
            for (int i = 0; i < references.Count; i++)
            {
                DbMediaContentReference reference = references[i];
                logger.UpdateProgress(progress.Progress, "Checking Content reference " + reference.MediaContentReferenceId);
                if (reference.MediaFormatId == applicationInstanceCache.OriginalFormat.Id)
                {
                    if (!originalVersionIds.ContainsKey(reference.VersionId))
                    {
                        originalVersionIds.Add(reference.VersionId, true);
                    }
                    // Decrementing i after RemoveAt makes the next pass look at the element that
                    // slid into this index, so no reference is skipped.
                    references.RemoveAt(i--);
                }

                progress.Tick();
            }

            //====================================

            int convertedContentVersionCount = originalVersionIds.Count;
            // Drops every other reference belonging to those versions, since they are covered by
            // the version or item deletion further down. What remains belongs to versions whose
            // original is not in this storage.
            progress.StartStep(15, references.Count);
            //List of all versions with original content
            for (int i = 0; i < references.Count; i++)
            {
                DbMediaContentReference reference = references[i];
                logger.UpdateProgress(progress.Progress, "Checking Content reference " + reference.MediaContentReferenceId);
                if (originalVersionIds.ContainsKey(reference.VersionId))
                {
                    references.RemoveAt(i--);
                }

                progress.Tick();
            }

            //====================================
            progress.StartStep(15, references.Count);

            foreach (DbMediaContentReference reference in references)
            {
                logger.UpdateProgress(progress.Progress, "Deleting MediaContentReference " + reference.MediaContentReferenceId);
                // These are converted contents of versions whose original is stored elsewhere, so
                // only the reference is flagged and the version itself stays.
                mediaContentRepository.UpdateReference(reference.MediaContentReferenceId, dbr => dbr.Deleted = true);
                progress.Tick();
            }

            //====================================
            IMediaItemRepository mediaItemRepo = IVObjectFactory.GetInstance<IMediaItemRepository>();
            QuasaRo.Common.Services.IMediaService mediaService = IVObjectFactory.GetInstance<QuasaRo.Common.Services.IMediaService>();
            IMediaVersionRepository versionRepo = IVObjectFactory.GetInstance<IMediaVersionRepository>();
            // Media items to be deleted as a whole, keyed by item id.
            var doneMediaItemIDs = new Dictionary<int, bool>();


            List<int> versionReferenceToDelete = originalVersionIds.Keys.ToList();
            progress.StartStep(20, versionReferenceToDelete.Count);
            for (int i = 0; i < versionReferenceToDelete.Count; i++)
            {
                progress.Tick();
                int versionId = versionReferenceToDelete[i];
                logger.UpdateProgress(progress.Progress, $"Checking MediaVersion {versionId}");
                DbMediaVersion dbMediaVersion = versionRepo.Get(versionId, true);
                int itemId = dbMediaVersion.MediaItemId;

                // A version whose item is already set for deletion needs no separate handling, so
                // it leaves the list.
                if (doneMediaItemIDs.ContainsKey(itemId))
                {
                    versionReferenceToDelete.RemoveAt(i--);
                    continue;
                }

                bool canDelete = true;
                var query = new FindDbMediaItemQuery()
                {
                    VersionFilter = VersionFilter.All,
                    MediaItemId = new int[] { itemId },
                };
                IList<DbMediaItem> items = mediaItemRepo.Find(query);

                // Example: if an item has versions 5 and 6 and only 5 has its original here, the
                // item cannot be deleted whole, so version 5 stays in the list and is flagged on
                // its own later. If both 5 and 6 are in the set, the item is deleted and the
                // version leaves the list. A single result always allows deletion.
                if (items.Count > 1)
                {
                    foreach (var item in items)
                    {
                        if (!originalVersionIds.ContainsKey(item.MediaVersion.Id))
                        {
                            //No delete
                            canDelete = false;
                        }
                    }
                }

                if (canDelete)
                {
                    if (!doneMediaItemIDs.ContainsKey(itemId))
                    {
                        doneMediaItemIDs.Add(itemId, true);
                    }
                    versionReferenceToDelete.RemoveAt(i--);
                }
                //Delete media item (all versions)
                //Cannot delete all version of item if media item was not
                //referenced by one of the selected media versions
            }

            // Versions still in the list belong to items that keep at least one other version.
            progress.StartStep(20, versionReferenceToDelete.Count);
            foreach (var versionIdToDelete in versionReferenceToDelete)
            {
                logger.UpdateProgress(progress.Progress, $"Deleting Media Version {versionIdToDelete}");
                versionRepo.Update(versionIdToDelete, v => v.Deleted = true);
                progress.Tick();
            }

            progress.StartStep(20, doneMediaItemIDs.Count);
            logger.UpdateProgress(progress.Progress, $"Deleting {doneMediaItemIDs.Count} MediaItems");
            // One call deletes every collected item; the summary describes this as moving them to
            // the trashcan.
            mediaService.DeleteMediaItems(doneMediaItemIDs.Keys.ToList());

            // The counts in parentheses are the final list sizes, that is, versions flagged
            // individually and references flagged directly, shown beside the totals found.
            return $"Deleted (to trashcan) {doneMediaItemIDs.Count} media items, {convertedContentVersionCount} ({versionReferenceToDelete.Count}) versions and {originalReferencesCount} ({references.Count}) content references";
        }
    }

    public class DeleteAllAssetsInStorageBatchJobConfiguration
    {
        public int MediaStorageId { get; set; }
    }

    class ProgressHelper
    {
        /*
          Keep track of the total progress (0-100) of a job
          during the execution of several steps of different
          base progress and relative weight.
          Example: Job alpha has this workload (with current schedule):
                1. Get original files - 10% 
                2. Create versions of cannot - 30%
                3. Create renditions - 60%

                progress.StartStep(10, counts.Files);

                foreach file...
                 ...
                 progress.Tick();
                

                progress.StartStep(30, counts.Versions);
                foreach file...
                 ...
                 progress.Tick();


                progress.StartStep(60, counts.TotalRenditions);
                foreach file...
                 renditions...
                  ...
                  progress.Tick();
          
        */
        int _baseProgress = 0;
        /// <summary>
        /// Weight of the step in progress; it is added to the base only when the next step starts.
        /// </summary>
        int _stepProgress = 0;

        int _currentStepCount = 0;
        int _currentStepMaxCount = 0;

        /// <summary>
        /// Adds the completed steps' weight to the current step's share of ticks, truncating toward
        /// zero and capping at 100. Example: after steps of 10 and 15, StartStep(15, 200) with 50
        /// ticks gives 25 + (int)(15 * 0.25) = 25 + 3 = 28. A step with zero items contributes
        /// nothing until the next step starts.
        /// </summary>
        public int Progress
        {
            get
            {
                int progress = _baseProgress;
                if (_currentStepMaxCount > 0 && _stepProgress > 0)
                {
                    progress += (int)(_stepProgress * (1.0 * _currentStepCount / _currentStepMaxCount));
                }
                return System.Math.Min(100, progress);
            }
        }

        /// <summary>
        /// Folds the previous step's full weight into the base first, so calling StartStep alone
        /// closes the step before it. The last step's weight counts only through its tick share.
        /// </summary>
        public void StartStep(int stepProgress, int noOfItems)
        {
            StepCompleted();
            _stepProgress = stepProgress;
            _currentStepMaxCount = noOfItems;
            _currentStepCount = 0;
        }

        public void StepCompleted()
        {
            _baseProgress += _stepProgress;
            _stepProgress = 0;
            _currentStepCount = 0;
            _currentStepMaxCount = 0;
        }

        public void Tick(int count = 1)
        {
            _currentStepCount += count;
            // Ticks beyond the step's item count are clamped, so a step never reports more than
            // its weight.
            if (_currentStepCount > _currentStepMaxCount)
            {
                _currentStepCount = _currentStepMaxCount;
            }
        }
    }
}
