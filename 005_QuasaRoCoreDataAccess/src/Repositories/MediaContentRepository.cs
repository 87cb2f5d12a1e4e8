/*
 * Manages content references, one per media version and conversion format. It also keeps the
 * registry of media storage types and the table that maps file extensions to content types.
 * References are soft-deleted through a Deleted flag, and most reads skip flagged rows. Reads use
 * AsNoTracking and return entities no longer attached to any context. Each write opens its own
 * context, changes tracked rows or attaches a given entity, and saves once.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuasaRo.Common.Data.Query;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Exceptions;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.Configuration;
using System.Data.Entity;
using System.Transactions;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// The storage type is required. An empty or null VersionId list means no version filter.
    /// </summary>
    public class GetMediaContentReferencesInStoreRequest : PagedRequest
    {
        public int MediaStorageTypeId { get; set; }
        public bool PopulateMediaVersion { get; set; }

        public IList<int> VersionId { get; set; }
    }

    /// <summary>
    /// A value of zero or less means no skip, or no limit, in GetMediaContentReferencesInStore.
    /// </summary>
    public class PagedRequest
    {
        public int Skip { get; set; }
        public int Take { get; set; }
    }
    /// <summary>
    /// Content references (one per media version and format), the registered media storage types
    /// and the extension to content type mapping.
    /// </summary>
    internal class MediaContentRepository : IvRepositoryBase, IMediaContentRepository
    {
        /// <summary>
        /// The 36-character alphabet used for generated reference ids.
        /// </summary>
        private const string IdCharacters = "abcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// Marked as an error, so calls fail to compile; the body only throws.
        /// </summary>
        [Obsolete("Use DbMediaContentReference GetMediaContentReference(int, int, CorePublishInfo) instead", true)]
        public virtual DbMediaContentReference GetMediaContentReference(int versionId, int mediaConversionFormatId, PublishInfo publishInfo)
        {
            throw new QuasaRoCoreException("Method DbMediaContentReference GetMediaContentReference(int versionId, int mediaConversionFormatId, PublishInfo publishInfo) is obsoleted");
        }

        /// <summary>
        /// With publish information, the reference also carries the published id, media and
        /// details of its publication for that source.
        /// </summary>
        public virtual DbMediaContentReference GetMediaContentReference(int versionId, int mediaConversionFormatId, CorePublishInfo publishInfo)
        {
            // A missing reference, or no publish info, returns the raw reference unchanged.
            var reference = GetMediaContentReferenceRaw(versionId, mediaConversionFormatId);
            if (reference == null || publishInfo == null)
                return reference;
            var published = RepositoryFactory.GetRepository<IPublishedMediaContentRepository>().GetPublishedMediaContentReference(reference.MediaContentReferenceId, publishInfo);
            if (published != null)
            {
                reference.PublishedMediaContentReferenceId = published.PublishedMediaContentReferenceId;
                reference.PublishedMedia = published.Media;
                // Only the first publish detail is kept; a null details list gives null.
                reference.PublishDetails = published.PublishDetails?.FirstOrDefault();
            }
            return reference;
        }

        public virtual DbMediaContentReference GetMediaContentReferenceRaw(int versionId, int mediaConversionFormatId)
        {
            using (var ctx = CreateContext())
            {
                // Skips soft-deleted rows. With several matches, the first row the query yields is
                // returned, since no order is given.
                return ctx.MediaContentReferences.AsNoTracking()
                    .FirstOrDefault(r => r.VersionId == versionId && r.MediaFormatId == mediaConversionFormatId && !r.Deleted);
            }
        }

        /// <summary>
        /// A reference without id gets a new random one.
        /// </summary>
        public virtual void Create(DbMediaContentReference reference)
        {
            // Generated ids are 20 characters drawn from IdCharacters.
            if (string.IsNullOrEmpty(reference.MediaContentReferenceId))
                reference.MediaContentReferenceId = RandomUtil.GetRandomString(20, 0, IdCharacters);
            // Add takes the whole object graph: the version (and its loaded item) stay out of the
            // insert, the reference points at them by VersionId.
            var mediaVersion = reference.MediaVersion;
            reference.MediaVersion = null;
            try
            {
                using (var ctx = CreateContext())
                {
                    ctx.MediaContentReferences.Add(reference);
                    ctx.SaveChanges();
                }
            }
            finally
            {
                // Runs even if the save throws, so the caller's object keeps its navigation
                // property.
                reference.MediaVersion = mediaVersion;
            }
        }

        public virtual DbMediaContentReference GetMediaContentReference(string mediaContentReferenceId)
        {
            using (var ctx = CreateContext())
            {
                // No Deleted filter here, so soft-deleted references are returned too.
                return ctx.MediaContentReferences.AsNoTracking().FirstOrDefault(r => r.MediaContentReferenceId == mediaContentReferenceId);
            }
        }

        public virtual Dictionary<int, List<DbMediaContentReference>> GetMediaContentReferenceDictionary(IEnumerable<int> versionId, IEnumerable<int> mediaConversionFormatId)
        {
            // Materialised into lists so the Contains calls become SQL IN lists.
            var versionIds = versionId.ToList();
            var formatIds = mediaConversionFormatId.ToList();
            using (var ctx = CreateContext())
            {
                // Grouping happens in memory. With versions [1,2] and format [5], rows (1,5), (1,5
                // deleted) and (2,6) give {1: [row (1,5)]}. Version 2 is absent, not mapped to an
                // empty list.
                return ctx.MediaContentReferences.AsNoTracking()
                    .Where(r => versionIds.Contains(r.VersionId) && formatIds.Contains(r.MediaFormatId) && !r.Deleted)
                    .ToList()
                    .GroupBy(r => r.VersionId)
                    .ToDictionary(g => g.Key, g => g.ToList());
            }
        }

        public virtual List<DbMediaContentReference> FindMediaContentReferences(FindMediaContentReferenceQuery query)
        {
            using (var ctx = CreateContext())
            {
                IQueryable<DbMediaContentReference> q = ctx.MediaContentReferences.AsNoTracking();
                // Each flag adds its filter only when set; an empty query returns all references,
                // deleted ones included.
                if (query.PopulatePublishedMediaContentReferences)
                    q = q.Include(r => r.PublishedMediaContentReferences);
                if (query.MediaStorageTypeIdIsSet)
                    q = q.Where(r => r.MediaStorageTypeId == query.MediaStorageTypeId);
                if (query.MediaStorageIdIsSet)
                    q = q.Where(r => r.MediaStorageId == query.MediaStorageId);
                if (query.MediaStorageValueIsSet)
                    q = q.Where(r => r.MediaStorageValue == query.MediaStorageValue);
                if (query.MediaFormatId.HasValue)
                    q = q.Where(r => r.MediaFormatId == query.MediaFormatId.Value);
                if (query.Deleted.HasValue)
                    q = q.Where(r => r.Deleted == query.Deleted.Value);
                if (query.MediaItemId.HasValue)
                {
                    // This subquery is not run on its own. It is composed into the same SQL
                    // statement as a filter on VersionId.
                    var versionIds = ctx.MediaVersions.Where(v => v.MediaItemId == query.MediaItemId.Value).Select(v => v.Id);
                    q = q.Where(r => versionIds.Contains(r.VersionId));
                }
                if (query.VersionFilter == VersionFilter.Current)
                {
                    // Keeps only references of each item's current version.
                    var currentVersionIds = ctx.MediaItems.Where(m => m.CurrentVersionId != null).Select(m => m.CurrentVersionId.Value);
                    q = q.Where(r => currentVersionIds.Contains(r.VersionId));
                }
                return q.ToList();
            }
        }

        [Obsolete("Use IMediaStorageService.GetMediaStorage instead")]
        public virtual IMediaStorage GetMediaStorage(int storageTypeId)
        {
            // An unknown id gives null through the null-conditional access.
            return GetActiveMediaStorages().FirstOrDefault(s => s.Id == storageTypeId)?.Instance;
        }

        [Obsolete("Use IMediaStorageService.GetMediaStorageTypeId instead")]
        public virtual int? GetMediaStorageTypeId(string storageType)
        {
            using (var ctx = CreateContext())
            {
                // The cast to int? makes an unknown type return null instead of 0.
                return ctx.MediaStorageTypes.Where(s => s.Type == storageType).Select(s => (int?)s.MediaStorageTypeId).FirstOrDefault();
            }
        }

        /// <summary>
        /// Registering a type again only changes its priority.
        /// </summary>
        public virtual int RegisterMediaStorageType(string storageType, int priority)
        {
            using (var ctx = CreateContext())
            {
                // Looks up by type name, so there is at most one insert per name. A new row's id
                // is assigned by SaveChanges before it is returned.
                var existing = ctx.MediaStorageTypes.FirstOrDefault(s => s.Type == storageType);
                if (existing == null)
                {
                    existing = new DbMediaStorageType { Type = storageType, Priority = priority };
                    ctx.MediaStorageTypes.Add(existing);
                }
                else
                {
                    existing.Priority = priority;
                }
                ctx.SaveChanges();
                return existing.MediaStorageTypeId;
            }
        }

        public virtual void UnregisterMediaStorageType(int mediaStorageTypeId)
        {
            using (var ctx = CreateContext())
            {
                var existing = ctx.MediaStorageTypes.Find(mediaStorageTypeId);
                // An unknown id is ignored.
                if (existing == null)
                    return;
                ctx.MediaStorageTypes.Remove(existing);
                ctx.SaveChanges();
            }
        }

        [Obsolete("Use IInnerMediaContentService.ActiveMediaStorages instead.")]
        public virtual IList<CorePluginInfo<IMediaStorage>> GetActiveMediaStorages()
        {
            // Keeps the priority order of GetAllStorageTypes, highest first.
            return GetAllStorageTypes()
                .Select(s => new CorePluginInfo<IMediaStorage>(s.MediaStorageTypeId, s.Type, s.Settings, s.Priority))
                .ToList();
        }

        public virtual Dictionary<string, string> GetContentTypeDictionary()
        {
            using (var ctx = CreateContext())
            {
                // Keys ignore case, so ".JPG" and ".jpg" hit the same entry. Stored extensions
                // that differ only by case make ToDictionary throw.
                return ctx.ContentTypeDefinitions.AsNoTracking().ToDictionary(c => c.Extension, c => c.ContentType, StringComparer.OrdinalIgnoreCase);
            }
        }

        public virtual void SetContentTypeDefinitionMapping(string extension, string mimeType)
        {
            using (var ctx = CreateContext())
            {
                // The extension is the key. A missing one is added, an existing one gets its
                // content type overwritten.
                var existing = ctx.ContentTypeDefinitions.Find(extension);
                if (existing == null)
                    ctx.ContentTypeDefinitions.Add(new DbContentTypeDefinition { Extension = extension, ContentType = mimeType });
                else
                    existing.ContentType = mimeType;
                ctx.SaveChanges();
            }
        }

        public virtual void UpdateReference(DbMediaContentReference reference)
        {
            using (var ctx = CreateContext())
            {
                // Every mapped column of the given entity is written, not only the changed ones.
                ctx.MediaContentReferences.Attach(reference);
                ctx.Entry(reference).State = EntityState.Modified;
                ctx.SaveChanges();
            }
        }

        /// <summary>
        /// Stamps DateModified on the version's references held in that storage with that content
        /// type, and returns them.
        /// </summary>
        public virtual List<DbMediaContentReference> UpdateDateModifiedOnMatchingItems(int versionId, int mediaStorageTypeId, string contentType)
        {
            using (var ctx = CreateContext())
            {
                // The query is tracked, unlike the reads, so the changes below are saved.
                var list = ctx.MediaContentReferences
                    .Where(r => r.VersionId == versionId && r.MediaStorageTypeId == mediaStorageTypeId && r.ContentType == contentType)
                    .ToList();
                // One timestamp is shared by every matched row.
                var now = DateTime.UtcNow;
                list.ForEach(r => r.DateModified = now);
                ctx.SaveChanges();
                return list;
            }
        }

        /// <summary>
        /// Marks the converted references (those a converter made) of the item's versions for
        /// regeneration and returns their ids.
        /// </summary>
        public virtual async Task<IList<string>> MarkConversionsForRegenerateMediaAsync(int mediaItemId)
        {
            using (var ctx = CreateContext())
            {
                // Only references made by a converter (converter type set) that are not deleted
                // are flagged.
                var versionIds = ctx.MediaVersions.Where(v => v.MediaItemId == mediaItemId).Select(v => v.Id);
                var list = await ctx.MediaContentReferences
                    .Where(r => versionIds.Contains(r.VersionId) && r.MediaConverterTypeId != null && !r.Deleted)
                    .ToListAsync();
                list.ForEach(r => r.RegenerateMedia = true);
                await ctx.SaveChangesAsync();
                return list.Select(r => r.MediaContentReferenceId).ToList();
            }
        }

        public virtual void UpdateReference(string mediaContentReferenceId, Action<DbMediaContentReference> changeAction)
        {
            using (var ctx = CreateContext())
            {
                // The reference is tracked, so whatever changeAction sets is saved. A missing id
                // throws instead of being ignored.
                var reference = ctx.MediaContentReferences.Find(mediaContentReferenceId);
                if (reference == null)
                    throw new ItemNotFoundException("MediaContentReference with id " + mediaContentReferenceId + " does not exist.");
                changeAction(reference);
                ctx.SaveChanges();
            }
        }

        public virtual List<DbMediaContentReference> GetMediaContentReferencesNotAssignedToStore(int mediaConversionFormatId)
        {
            using (var ctx = CreateContext())
            {
                // Not assigned means no storage type yet.
                return ctx.MediaContentReferences.AsNoTracking()
                    .Where(r => r.MediaFormatId == mediaConversionFormatId && r.MediaStorageTypeId == null && !r.Deleted)
                    .ToList();
            }
        }

        public virtual IList<DbMediaContentReference> GetMediaContentReferencesAssignedToStoreButNotMarkedAsStored(int mediaConversionFormatId)
        {
            using (var ctx = CreateContext())
            {
                // Assigned but not stored means a storage type is set but no storage value is
                // recorded yet.
                return ctx.MediaContentReferences.AsNoTracking()
                    .Where(r => r.MediaFormatId == mediaConversionFormatId && r.MediaStorageTypeId != null && r.MediaStorageValue == null && !r.Deleted)
                    .ToList();
            }
        }

        /// <summary>
        /// Marks every reference of the format as deleted; the clean-up removes them.
        /// </summary>
        public virtual void DeleteContent(int mediaConversionFormatId)
        {
            using (var ctx = CreateContext())
            {
                // Rows are loaded and flagged in memory, then saved in one SaveChanges.
                ctx.MediaContentReferences.Where(r => r.MediaFormatId == mediaConversionFormatId && !r.Deleted).ToList().ForEach(r => r.Deleted = true);
                ctx.SaveChanges();
            }
        }

        public virtual List<DbMediaStorageType> GetAllStorageTypes()
        {
            using (var ctx = CreateContext())
            {
                // Highest priority first, as the converters' list: the first storage that accepts content stores it.
                return ctx.MediaStorageTypes.AsNoTracking().OrderByDescending(s => s.Priority).ToList();
            }
        }

        /// <summary>
        /// Media items deleted longer ago than the trash threshold (DeleteItems marks the item,
        /// expireImmediately and QueueForCleanup date it 1900-01-01), each with all of its versions
        /// and their content references, as MediaItemRepository.CleanUpMediaItem purges them.
        /// </summary>
        public virtual IEnumerable<DeleteDbMediaItemReference> GetAllContentReferencesMarkedForDelete()
        {
            // With a 30-day threshold, only items deleted more than 30 days before now qualify.
            var deleteDate = DateTime.UtcNow - ApplicationSettings.Instance.TrashcanDeleteThreshold;
            using (var ctx = CreateContext())
            {
                // Runs three queries, for item ids, versions and references, and nests them in
                // memory. An item without versions gets an empty Versions list, and deleted
                // references are included.
                var itemIds = ctx.MediaItems.Where(m => m.Deleted && m.DeletedDate < deleteDate).Select(m => m.MediaItemId).ToList();
                var versions = ctx.MediaVersions.Where(v => itemIds.Contains(v.MediaItemId)).Select(v => new { v.Id, v.MediaItemId }).ToList();
                var versionIds = versions.Select(v => v.Id).ToList();
                var list = ctx.MediaContentReferences.AsNoTracking().Where(r => versionIds.Contains(r.VersionId)).ToList();
                return itemIds.Select(id => new DeleteDbMediaItemReference
                    {
                        MediaItemId = id,
                        Versions = versions.Where(v => v.MediaItemId == id)
                            .Select(v => new DeleteDbMediaVersionReference { VersionId = v.Id, MediaContentReferences = list.Where(r => r.VersionId == v.Id).ToList() })
                            .ToList()
                    })
                    .ToList();
            }
        }

        public virtual int GetNoOfStoredItems(int mediaStorageTypeId)
        {
            using (var ctx = CreateContext())
            {
                // The count includes soft-deleted references.
                return ctx.MediaContentReferences.Count(r => r.MediaStorageTypeId == mediaStorageTypeId);
            }
        }

        public virtual void UpdateMediaStorageType(DbMediaStorageType mediaStorageType)
        {
            using (var ctx = CreateContext())
            {
                ctx.MediaStorageTypes.Attach(mediaStorageType);
                ctx.Entry(mediaStorageType).State = EntityState.Modified;
                ctx.SaveChanges();
            }
        }

        public virtual IList<DbMediaContentReference> GetMediaContentReferencesInStore(GetMediaContentReferencesInStoreRequest request)
        {
            using (var ctx = CreateContext())
            {
                // Include is applied before the filters so the version comes along with each
                // returned row.
                IQueryable<DbMediaContentReference> q = ctx.MediaContentReferences.AsNoTracking();
                if (request.PopulateMediaVersion)
                    q = q.Include(r => r.MediaVersion);
                q = q.Where(r => r.MediaStorageTypeId == request.MediaStorageTypeId);
                if (request.VersionId != null && request.VersionId.Count > 0)
                    q = q.Where(r => request.VersionId.Contains(r.VersionId));
                // Ordering by id gives Skip and Take a stable page. For example, Skip 100 and Take
                // 50 return the 101st to the 150th reference in id order.
                q = q.OrderBy(r => r.MediaContentReferenceId);
                if (request.Skip > 0)
                    q = q.Skip(request.Skip);
                if (request.Take > 0)
                    q = q.Take(request.Take);
                return q.ToList();
            }
        }

        public virtual async Task<IList<DbMediaContentReference>> GetMediaContentReferencesInStoreAsync(int mediaStorageTypeId)
        {
            using (var ctx = CreateContext())
            {
                // No paging and no Deleted filter are applied.
                return await ctx.MediaContentReferences.AsNoTracking().Where(r => r.MediaStorageTypeId == mediaStorageTypeId).ToListAsync();
            }
        }

        public virtual IList<DbMediaContentReference> GetMediaReferences(int versionId, IList<int> mediaFormatIds)
        {
            using (var ctx = CreateContext())
            {
                return ctx.MediaContentReferences.AsNoTracking()
                    .Where(r => r.VersionId == versionId && mediaFormatIds.Contains(r.MediaFormatId) && !r.Deleted)
                    .ToList();
            }
        }

        public virtual IList<DbMediaContentReference> GetAllContentReferencesMarkedForRegeneration()
        {
            using (var ctx = CreateContext())
            {
                // Picks up the rows that MarkConversionsForRegenerateMediaAsync flagged and that
                // are still not deleted.
                return ctx.MediaContentReferences.AsNoTracking().Where(r => r.RegenerateMedia && !r.Deleted).ToList();
            }
        }

        public virtual bool HasContent(int mediaStorageTypeId)
        {
            using (var ctx = CreateContext())
            {
                // Soft-deleted references also count as content.
                return ctx.MediaContentReferences.Any(r => r.MediaStorageTypeId == mediaStorageTypeId);
            }
        }

        public virtual void UpdateMediaStorageSettings(int mediaStorageTypeId, string settings)
        {
            using (var ctx = CreateContext())
            {
                var storageType = ctx.MediaStorageTypes.Find(mediaStorageTypeId);
                // Throws for a missing storage type, whereas UnregisterMediaStorageType returns
                // silently.
                if (storageType == null)
                    throw new ItemNotFoundException("MediaStorageType with id " + mediaStorageTypeId + " does not exist.");
                storageType.Settings = settings;
                ctx.SaveChanges();
            }
        }

        public virtual IList<DbMediaContentReference> GetMediaReferences(int versionId)
        {
            using (var ctx = CreateContext())
            {
                return ctx.MediaContentReferences.AsNoTracking().Where(r => r.VersionId == versionId && !r.Deleted).ToList();
            }
        }

        /// <summary>
        /// Changes the content type of every reference that has the source type and returns their
        /// ids.
        /// </summary>
        public virtual List<string> ChangeContentTypeForReferences(string sourceContentType, string targetContentType)
        {
            using (var ctx = CreateContext())
            {
                // Tracked, and without a Deleted filter, so soft-deleted references change their
                // content type too.
                var list = ctx.MediaContentReferences.Where(r => r.ContentType == sourceContentType).ToList();
                list.ForEach(r => r.ContentType = targetContentType);
                ctx.SaveChanges();
                return list.Select(r => r.MediaContentReferenceId).ToList();
            }
        }
    }
}
