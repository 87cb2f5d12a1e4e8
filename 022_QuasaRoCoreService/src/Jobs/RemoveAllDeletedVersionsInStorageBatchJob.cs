/*
 * Finds deleted media versions whose original-format content sits in the configured media storage
 * and cleans each one up. It first resolves that storage from the active storages and refuses to
 * run when the storage cannot delete content. Deleted versions are read page by page, filtered by
 * their original-format content reference, then sorted and de-duplicated. Each remaining id is
 * passed to the version service's cleanup while progress moves from 10 toward 100 percent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Jobs;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Jobs;

namespace QuasaRo.Core.Service.Jobs
{
    public class RemoveAllDeletedVersionsInStorageBatchJob : BatchJob<DeleteAllAssetsInStorageBatchJobConfiguration>
    {
        public override string Execute(IBatchJobLogger logger, ICancellationToken cancellationToken)
        {

            var systemSettingsHelper = IVObjectFactory.GetInstance<IApplicationInstanceCache>();
            // Fails before any version is read when the configured storage id is not among the
            // active storages.
            var sourceStorage = systemSettingsHelper.ActiveMediaStorages.FirstOrDefault(m => m.Id == Configuration.MediaStorageId) ?? throw new QuasaRoCoreException($"Cannot find Source MediaStorage plugin with id {Configuration.MediaStorageId}");
            if (!sourceStorage.Instance.CanDeleteContent())
            {
                throw new QuasaRoCoreException($"Source MediaStorage {sourceStorage.Id} {sourceStorage.TypeName} cannot delete content. Move is not supported. Try setting CopyOnly to true.");
            }

            var mediaVersionService = IVObjectFactory.GetInstance<IMediaVersionService>();
            var mediaContentRepository = IVObjectFactory.GetInstance<IMediaContentRepository>();



            var i = 0;
            var originalFormatId = systemSettingsHelper.OriginalFormat.Id;

            logger.UpdateProgress(1, "Finding deleted versions");

            var versionsToDelete = new List<int>();
            IList<MediaVersion> list;
            do
            {
                // Each pass moves the first argument on by 100 (0, 100, 200) but asks for 101, so
                // neighbouring pages can share an entry. The loop ends on an empty page or on one
                // with fewer than 100 items.
                list = mediaVersionService.GetDeletedVersions((i++) * 100, 101);
                if (list.Count == 0)
                {
                    break;
                }

                foreach (var mediaVersion in list)
                {
                    var mediaId = mediaVersion.Id;
                    var mediaContentReference = mediaContentRepository.GetMediaContentReferenceRaw(mediaId, originalFormatId);
                    // Only versions whose original-format reference points at the configured
                    // storage are kept; versions without a reference are skipped.
                    if (mediaContentReference == null)
                    {
                        continue;
                    }

                    if (mediaContentReference.MediaStorageTypeId == Configuration.MediaStorageId)
                    {
                        versionsToDelete.Add(mediaId);
                    }
                }

            } while (list.Count >= 100);

            if (versionsToDelete.Any())
            {
                // Sorting and Distinct drop ids collected twice from overlapping pages.
                versionsToDelete = versionsToDelete.OrderBy(id => id).Distinct().ToList();

            }

            logger.UpdateProgress(10, $"Found deleted {versionsToDelete.Count} versions in storage {Configuration.MediaStorageId} to remove");
            for (var vdIndex = 0; vdIndex < versionsToDelete.Count; vdIndex++)
            {
                var mediaVersionId = versionsToDelete[vdIndex];

                // The double arithmetic spreads the loop over 10 to 99 percent, so with 4 versions
                // the steps are 10, 32, 55 and 77.
                var progress = (int)(10d + 90d * vdIndex / versionsToDelete.Count);
                logger.UpdateProgress(progress, $"Removing version {mediaVersionId} ({vdIndex + 1}/{versionsToDelete.Count})");

                mediaVersionService.CleanupDeleted(mediaVersionId);
                
            }

            return $"Removed {versionsToDelete.Count} versions in storage {Configuration.MediaStorageId}";
        }

    }
}
