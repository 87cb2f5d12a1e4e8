/*
 * Caches metadata lists per version in front of another IMetadataRepository that does the database
 * work. Get fills Cache under one key per version id, and GetByLanguage and
 * GetByMetadataDefinition filter that cached list in memory. Each write first calls the wrapped
 * repository, then reports a list of MetadataCacheArgs with before and after values through
 * NotifyCacheChange. CacheChanged removes the version keys named in such a list when it receives a
 * metadata update or delete event.
 */
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Implements the same interface it wraps, so callers can use it in place of the uncached
    /// repository.
    /// </summary>
    internal class MetadataCachedRepository : IvCachedRepositoryBase<IMetadataRepository>,
        IMetadataRepository
    {
        public MetadataCachedRepository(IMetadataRepository repository)
            : base(repository)
        {
        }

        protected override void CacheChanged(object sender, CacheEventType type, object args)
        {
            // Create, Update and SaveMetadata all report MetadataUpdated, so this branch covers
            // inserts too.
            if (type == CacheEventType.MetadataUpdated || type == CacheEventType.MetadataDeleted)
            {
                // Args is cast to the list type that every write here passes. Distinct removes
                // each version key once: saving rows for versions 5, 5 and 7 evicts Metadata_5 and
                // Metadata_7.
                foreach (var versionId in ((List<MetadataCacheArgs>) args).Select(a => a.VersionId).Distinct())
                    Cache.Remove(GetCacheKey(versionId));
            }
        }

        public virtual IList<DbMetadata> Get(int versionId)
        {
            // On a miss the factory loads all metadata of the version from the wrapped repository
            // and stores the list, which later calls reuse until an event evicts it.
            return Cache.GetOrCreate(GetCacheKey(versionId), () => Repository.Get(versionId));
        }

        public virtual DbMetadata Get(int versionId, int metadataDefinitionId)
        {
            // No caching implemented here
            return Repository.Get(versionId, metadataDefinitionId);
        }

        private static string GetCacheKey(int versionId)
        {
            // Version 42 gives the key Metadata_42.
            return "Metadata_" + versionId;
        }

        public virtual IList<DbMetadata> GetByLanguage(int versionId, int? languageId)
        {
            var metadata = Get(versionId);
            // A null or empty result is passed back as is rather than filtered.
            if (metadata == null || metadata.Count == 0)
                return metadata;

            // Where plus ToList builds a new list, so a non-empty cached list is never handed out
            // from here.
            return metadata.Where(m => m.LanguageId == languageId).ToList();
        }

        public virtual IList<DbMetadata> GetByMetadataDefinition(int versionId, int metadataDefinitionId)
        {
            var metadata = Get(versionId);
            if (metadata == null || metadata.Count == 0)
                return metadata;

            return metadata.Where(m => m.MetadataDefinitionId == metadataDefinitionId).ToList();
        }

        public virtual void Create(DbMetadata dbMetadata)
        {
            Repository.Create(dbMetadata);
            // MetadataBefore is null to mark a row that did not exist before.
            var args = new List<MetadataCacheArgs>
            {
                new MetadataCacheArgs
                {
                    VersionId = dbMetadata.VersionId,
                    MetadataBefore = null,
                    MetadataAfter = new MetadataInfo(dbMetadata)
                }
            };
            NotifyCacheChange(CacheEventType.MetadataUpdated, args);
        }

        public virtual void Update(DbMetadata dbMetadata)
        {
            // The original is read from the cached list before the write, so MetadataBefore holds
            // the pre-update value; it is the first entry with the same MetadataDefinitionId,
            // whatever its language.
            var originalMetadata = Get(dbMetadata.VersionId).FirstOrDefault(b =>
                b.MetadataDefinitionId == dbMetadata.MetadataDefinitionId);

            Repository.Update(dbMetadata);

            var args = new List<MetadataCacheArgs>
            {
                new MetadataCacheArgs
                {
                    VersionId = dbMetadata.VersionId,
                    MetadataBefore = new MetadataInfo(originalMetadata),
                    MetadataAfter = new MetadataInfo(dbMetadata)
                }
            };
            NotifyCacheChange(CacheEventType.MetadataUpdated, args);
        }

        public virtual void Delete(DbMetadata dbMetadata)
        {
            // The caller's entity serves as the before value, and MetadataAfter is null.
            Repository.Delete(dbMetadata);

            var args = new List<MetadataCacheArgs>
            {
                new MetadataCacheArgs
                {
                    VersionId = dbMetadata.VersionId,
                    MetadataBefore = new MetadataInfo(dbMetadata),
                    MetadataAfter = null
                }
            };
            NotifyCacheChange(CacheEventType.MetadataDeleted, args);
        }

        public virtual IList<DbMetadata> GetMetadata(IList<int> versionId)
        {
            // No caching implemented here
            return Repository.GetMetadata(versionId);
        }

        public virtual Dictionary<int, List<DbMetadata>> GetMetadataDictionary(IEnumerable<int> mediaVersionsToGet,
            IEnumerable<int> metadataDefinitionsToGet, int? languageId)
        {
            // No caching implemented here
            return Repository.GetMetadataDictionary(mediaVersionsToGet, metadataDefinitionsToGet, languageId);
        }

        public virtual void SaveMetadata(IList<DbMetadata> metadata)
        {
            // Nothing is saved or reported for a null or empty list.
            if (metadata == null || metadata.Count < 1)
                return;

            // Ok to use Get as we use caching too. No need to use noncached repo since we clear the versions cache.
            var mdDict =
                metadata.Select(m => m.VersionId).Distinct().ToDictionary(i => i, i => Get(i));
            // Before values are gathered ahead of Repository.SaveMetadata from mdDict, built with
            // one Get per distinct version; a row with no existing entry for its definition gets a
            // null MetadataBefore, as in Create.
            var args = metadata.Select(m =>
            {
                var org = mdDict[m.VersionId]
                    .FirstOrDefault(b => b.MetadataDefinitionId == m.MetadataDefinitionId);

                var orgInfo = org != null
                    ? new MetadataInfo(m.VersionId, org.MetadataDefinitionId, org.Value)
                    : null;

                return new MetadataCacheArgs
                {
                    VersionId = m.VersionId,
                    MetadataBefore = orgInfo,
                    MetadataAfter = new MetadataInfo(m)
                };
            }).ToList();

            // The event is raised only after the save returns.
            Repository.SaveMetadata(metadata);
            NotifyCacheChange(CacheEventType.MetadataUpdated, args);
        }

        /// <summary>
        /// Unlike GetByLanguage, this filter is not served from the cached version list, so each
        /// call reaches the wrapped repository.
        /// </summary>
        public virtual IList<DbMetadata> GetByMetadataType(int versionId, MetadataDefinitionTypes metadataDefinitionType)
        {
            // No caching implemented here
            return Repository.GetByMetadataType(versionId, metadataDefinitionType);
        }

        public virtual IList<T> GetByStorageAndFormat<T>(int mediaStorageTypeId, int mediaFormatId, int metadataDefinitionId) where T : DbMetadata
        {
            // No caching implemented here
            return Repository.GetByStorageAndFormat<T>(mediaStorageTypeId, mediaFormatId, metadataDefinitionId);
        }
    }
}
