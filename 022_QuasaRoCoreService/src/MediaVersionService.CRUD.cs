/*
 * Handles media versions: lookup, state flags, soft delete and undelete, permanent cleanup,
 * comments, choosing the current version and listing deleted versions. Methods that change a
 * version in a vault first call VerifyVaultAccess, which loads the version with its media item and
 * checks the caller's vault role bits. Administrator-only methods call ThrowUnlessRole instead.
 * CleanupDeleted and SetCurrent run their database steps inside one CoreTransactionScope that is
 * marked complete only after every step succeeds. State and current-version changes also queue
 * search reindexing and other background work.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Exceptions;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.Core.Transactions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Transactions;
using System.Linq;
using QuasaRo.Core.DataAccess;
using QuasaRo.Common;

namespace QuasaRo.Core.Service
{
    internal class MediaVersionService : ServiceBase, IInnerMediaVersionService, QuasaRo.Core.Common.Services.IMediaVersionService, QuasaRo.Common.Services.IMediaVersionService, QuasaRo.Common.Services.IService, IServiceBase
    {
        public MediaVersionService(IServiceContext serviceContext, QuasaRo.Common.Services.IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory)
            : base(serviceContext, serviceFactory, repositoryFactory)
        {
        }

        /// <summary>
        /// Loads the version, rejects versions without a vault, and returns the loaded entity so
        /// callers such as SetCurrent can reuse it without reading it again.
        /// </summary>
        public DbMediaVersion VerifyVaultAccess(int id, VaultRoles access)
        {
            var version = MediaVersionRepository.Get(id, true);
            if (version == null)
            {
                throw new ArgumentException("There is no media version with the supplied id");
            }

            if (!version.MediaItem.VaultId.HasValue)
            {
                throw new QuasaRoCoreException("Cannot modify a media version that does not belong to a vault");
            }

            // The caller needs every requested role bit, not just one of them. For example, if
            // access holds two flags and the user has only one, the AND keeps only that one flag,
            // so it differs from access and the call throws.
            if ((VaultService.GetVaultAccessForUser(CurrentUser, version.MediaItem.VaultId.Value) & access) != access)
            {
                throw new VaultDeniedException(CurrentUser.Username + " has not enough access to the vault.");
            }

            return version;
        }

        public DbMediaVersion GetMediaVersion(int versionId)
        {
            return MediaVersionRepository.Get(versionId, false);
        }

        public IList<DbMediaVersion> GetMediaVersions(List<int> versionId)
        {
            return MediaVersionRepository.Get(versionId);
        }

        [Obsolete("Use IMediaVersionRepository.AddState or IMediaVersionRepository.RemoveState instead")]
        public void SetState(int versionId, MediaItemStates state)
        {
            MediaVersionRepository.SetState(versionId, state);
        }

        public void AddState(int versionId, MediaItemStates state)
        {
            // Follow-up work runs only when the repository reports that AddState returned true.
            if (MediaVersionRepository.AddState(versionId, state))
            {
                // The version is read again after the flag is added, so its State already includes
                // the new bits.
                var mediaVersion = GetMediaVersion(versionId);
                var mediaItemIds = new[] { mediaVersion.MediaItemId };
                var versionIds = new[] { versionId };

                SearchService.QueueIndexAssets(mediaItemIds, 1);

                // Conversion and area-of-interest work is queued only when the version now holds
                // all AnalyzedAndStored bits and the added state carries at least one of them.
                // Adding an unrelated flag to a version that is already analyzed queues nothing
                // here.
                if ((mediaVersion.State & MediaItemStates.AnalyzedAndStored) == MediaItemStates.AnalyzedAndStored
                    && (state & MediaItemStates.AnalyzedAndStored) > 0)
                {
                    ConvertIndexedFormatsQueueDispatcher.EnqueueConversion(mediaItemIds, false);
                    AreaOfInterestQueueDispatcher.EnqueueAreaOfInterest(versionIds);
                }                
            }
        }

        public void RemoveState(int versionId, MediaItemStates state)
        {
            MediaVersionRepository.RemoveState(versionId, state);
        }

        public void Delete(int versionId)
        {
            // The access check throws before the repository is touched, so a caller without
            // Contribute rights changes nothing.
            VerifyVaultAccess(versionId, VaultRoles.Contribute);
            MediaVersionRepository.Delete(versionId);
        }

        public void Undelete(int versionId)
        {
            VerifyVaultAccess(versionId, VaultRoles.Contribute);
            MediaVersionRepository.Undelete(versionId);
        }

        public void CleanupDeleted(int versionId)
        {
            // A version can be cleaned up only if it is marked deleted and is not its item's
            // current version.
            ThrowUnlessRole(GlobalRoles.Administrator);

            var version = MediaVersionRepository.Get(versionId, true)
                ?? throw new ArgumentException("There is no media version with the supplied id");
            
            if (!version.Deleted)
            {
                throw new QuasaRoCoreException("Cannot clean up deleted version since it's not marked as deleted");
            }

            if (version.MediaItem.CurrentVersionId == version.Id)
            {
                throw new QuasaRoCoreException("Cannot clean up deleted version for current version of media item");
            }

            // Content removal and the row cleanup share one transaction. If anything throws before
            // Complete, disposing the scope rolls both back.
            using var scope = new CoreTransactionScope(TransactionScopeOption.Required);
            var mediaRefs = MediaContentRepository.GetMediaReferences(versionId);

            // A null or empty reference list means there is no stored content to remove.
            if (mediaRefs != null && mediaRefs.Count > 0)
            {
                foreach (var reference in mediaRefs)
                {
                    MediaContentService.RemoveMediaContent(reference);
                }
            }

            // This runs only after all of the version's content references have been removed.
            MediaVersionRepository.CleanUpDeleted(version.Id);

            scope.Complete();
        }


        public void SaveComment(int versionId, string comment)
        {
            VerifyVaultAccess(versionId, VaultRoles.Contribute);
            // Only the Comment field is changed, through the repository's update delegate.
            MediaVersionRepository.Update(versionId, dmv => dmv.Comment = comment);
        }
        

        public void SetCurrent(int versionId)
        {
            var version = VerifyVaultAccess(versionId, VaultRoles.Contribute);
            // The old current id may be null. GetValueOrDefault then passes 0 to Alter.
            var oldVersion = version.MediaItem.CurrentVersionId;

            // The in-memory change is persisted by MediaItemRepository.Update inside the
            // transaction below.
            version.MediaItem.CurrentVersionId = versionId;

            using var scope = new CoreTransactionScope(TransactionScopeOption.Required);
            // Alter runs inside the transaction scope, so what its listeners store is rolled back
            // if the later steps fail.
            MediaVersionRepository.Alter(oldVersion.GetValueOrDefault(), versionId);

            MediaItemRepository.Update(version.MediaItem);

            // Gets published references that still point at content of versions other than the new
            // current one.
            var oldPublishedContentRefs = PublishedMediaContentRepository.GetForOldVersions(versionId);
            if (oldPublishedContentRefs != null && oldPublishedContentRefs.Count > 0)
            {
                // Store the references in a dictionary first, because we do not want to get
                // all version content references if there are many references pointing to
                // the same versionmedia element.
                var newVersionSource = new Dictionary<int, Dictionary<string, List<DbPublishedMediaContentReference>>>();

                // Groups references by format, then by publishing source. For example, three
                // references for format 5 from source A and one from source B give [5][A] with
                // three entries and [5][B] with one, so the target is resolved twice instead of
                // four times.
                foreach (var pmcr in oldPublishedContentRefs)
                {
                    // The datamodel implies that there are hundreds of formats, but in real-world scenario there
                    // is maximum such as 20 formats on a mediaversion. So it's faster to use Int32 as key
                    // and save memory than using magic such as Dictionary of IgnoringCaseCompare<SourceToken> 
                    // and Dictionary of { publishkey, format} as key.
                    var formatId = pmcr.MediaContentReference.MediaFormatId;
                    var source = pmcr.PublishingSource.Identifier;


                    Dictionary<string, List<DbPublishedMediaContentReference>> services;
                    if (!newVersionSource.ContainsKey(formatId))
                    {
                        services = new Dictionary<string, List<DbPublishedMediaContentReference>>();
                        newVersionSource.Add(formatId, services);
                    }
                    else
                    {
                        services = newVersionSource[formatId];
                    }

                    List<DbPublishedMediaContentReference> publishs;


                    if (!services.ContainsKey(source))
                    {
                        publishs = new List<DbPublishedMediaContentReference>();
                        services.Add(source, publishs);
                    }
                    else
                    {
                        publishs = services[source];
                    }

                    publishs.Add(pmcr);
                }


                foreach (var kvp_formats in newVersionSource)
                {
                    foreach (var kvp_source in kvp_formats.Value)
                    {
                        // Gets or creates one content reference on the new version for each format
                        // and source pair, using publish info taken from the source identifier.
                        var currentContent = MediaContentService.GetOrCreateMediaVersionContentReference(versionId, kvp_formats.Key, ApplicationInstance.GetCorePublishInfo(kvp_source.Key));

                        foreach (var pmcr in kvp_source.Value)
                        {
                            // Every old published reference in the group is pointed at the single
                            // reference resolved for its pair.
                            PublishedMediaContentRepository.RedirectTo(pmcr.PublishedMediaContentReferenceId, currentContent.PublishedMediaContentReferenceId);
                        }
                    }
                }
            }

            // The scope is marked complete only after all redirects succeed. The actual commit
            // happens when the scope is disposed at the end of the method.
            scope.Complete();

            // Reindexing is queued only if every step above ran without throwing.
            SearchService.QueueIndexAssets(new List<int>() { version.MediaItem.MediaItemId }, 1);
        }

        public IList<MediaVersion> GetDeletedVersions(int skip, int take)
        {
            ThrowUnlessRole(GlobalRoles.Administrator);

            // Negative values are rejected, while zero passes both checks.
            if (skip < 0)
                throw new ArgumentOutOfRangeException("skip", "Only positive numbers are allowed");

            if (take < 0)
                throw new ArgumentOutOfRangeException("take", "Only positive numbers are allowed");

            // Each deleted entity is mapped to a MediaVersion with ToMediaVersion(true) before the
            // list is returned.
            return MediaVersionRepository.ListDeleted(true, true, skip, take)
            .Select(i => i.ToMediaVersion(true))
            .ToList();            
        }
    }
}
