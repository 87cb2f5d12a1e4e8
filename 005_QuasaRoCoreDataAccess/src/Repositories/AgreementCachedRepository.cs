/*
 * Wraps an agreement repository with a cache: each write is passed to the wrapped repository first
 * and then raises a cache event, while reads go through the cache. CacheChanged turns those events
 * into evictions, either of every cached Find result or also of one agreement's per-id entry.
 * Agreement-file entries are evicted directly in the methods that delete files, because
 * CacheChanged never touches them.
 */
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Data.Query;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.DbEntities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Cache wrapper for AgreementRepository
    /// </summary>
    internal class AgreementCachedRepository : IvCachedRepositoryBase<IAgreementRepository>, IAgreementRepository
    {
        /// <summary>
        /// Prefix for cached Find results; RemoveStartsWith on it clears every cached query at
        /// once.
        /// </summary>
        internal const string AgreementsCacheKey = "Agreements";
        internal const string AgreementCacheKey = "Agreement";
        private const string AgreementFileCacheKey = "AgreementFile";

        public AgreementCachedRepository(IAgreementRepository agreementRepository)
            : base(agreementRepository)
        {
        }

        /// <summary>
        /// List-only events clear all query results, while id events also drop one agreement, e.g.
        /// AgreementUpdated with args 42 removes every "Agreements…" key and "Agreement42".
        /// </summary>
        protected override void CacheChanged(object sender, CacheEventType type, object args)
        {
            switch (type)
            {
                case CacheEventType.AgreementCreated:
                case CacheEventType.AgreementFilesDeleted:
                    Cache.RemoveStartsWith(AgreementsCacheKey);
                    break;
                case CacheEventType.AgreementDeleted:
                case CacheEventType.AgreementUpdated:
                case CacheEventType.AgreementFileDeleted:
                    Cache.RemoveStartsWith(AgreementsCacheKey);
                    Cache.Remove(AgreementCacheKey + args);
                    break;
            }
        }

        public virtual int[] Delete(int agreementId)
        {
            // The repository call comes before the notification, so if it throws, no cache event
            // is raised.
            var ids = Repository.Delete(agreementId);
            NotifyCacheChange(CacheEventType.AgreementDeleted, agreementId);
            return ids;
        }

        public virtual void SetMediaItemAgreements(int mediaItemId, IList<int> agreementIds)
        {
            Repository.SetMediaItemAgreements(mediaItemId, agreementIds);
            NotifyCacheChange(CacheEventType.AgreementFilesDeleted);
        }

        public virtual async Task<IList<int>> AddMediaItemsToAgreementsAsync(int agreementId, IList<int> mediaItemIds)
        {
            var addedItems = await Repository.AddMediaItemsToAgreementsAsync(agreementId, mediaItemIds);
            // An empty result changed nothing, so no event is raised and cached queries are kept.
            if (addedItems.Count > 0)
                NotifyCacheChange(CacheEventType.AgreementFilesDeleted);

            return addedItems;
        }


        public virtual void DeleteAgreementFile(Guid agreementFileId, int agreementId)
        {
            Repository.DeleteAgreementFile(agreementFileId, agreementId);
            // CacheChanged has no case for file keys, so this file's entry must be removed here.
            Cache.Remove(AgreementFileCacheKey + agreementFileId.ToString());
            NotifyCacheChange(CacheEventType.AgreementFileDeleted, agreementId);
        }

        public virtual void Create(DbAgreement agreement)
        {
            Repository.Create(agreement);
            // Repository.Create is still called with a null agreement; only the cache event is
            // skipped.
            if (agreement != null)
                NotifyCacheChange(CacheEventType.AgreementCreated, agreement.Id);
        }

        public virtual void Update(DbAgreement agreement)
        {
            Repository.Update(agreement);
            // Raising AgreementFileDeleted evicts both the cached queries and this agreement's
            // per-id entry.
            if (agreement != null)
                NotifyCacheChange(CacheEventType.AgreementFileDeleted, agreement.Id);
        }

        public virtual IList<DbAgreement> Find(AgreementQuery agreementQuery)
        {
            // The key joins the prefix with the query's own cache key, and entries expire one day
            // after they are created.
            return Cache.GetOrCreateAbsoluteCache<IList<DbAgreement>>(AgreementsCacheKey + agreementQuery.GetCacheKey(),
                TimeSpan.FromDays(1), () => Repository.Find(agreementQuery));
        }

        public virtual DbAgreement GetById(int id)
        {
            return Cache.GetOrCreateAbsoluteCache<DbAgreement>(AgreementCacheKey + id.ToString(),
                TimeSpan.FromDays(1), () => Repository.GetById(id));
        }

        public virtual void DeleteFilesOnAgreement(int agreementId)
        {
            Repository.DeleteFilesOnAgreement(agreementId);
            // File keys hold only a file id, not an agreement id, so all cached agreement files
            // are dropped.
            Cache.RemoveStartsWith(AgreementFileCacheKey);
            NotifyCacheChange(CacheEventType.AgreementFileDeleted, agreementId);
        }

        public virtual DbAgreementFile GetAgreementFile(Guid agreementFileId)
        {
            // Cached without an explicit expiry; DeleteAgreementFile removes this key directly.
            return Cache.GetOrCreate(AgreementFileCacheKey + agreementFileId.ToString(),
               () => Repository.GetAgreementFile(agreementFileId));
        }

        public virtual async Task<IList<int>> RemoveMediaItemsFromAgreementsAsync(int agreementId, IList<int> mediaItemIds)
        {
            // An event is raised only when at least one item was actually removed.
            var removedItems = await Repository.RemoveMediaItemsFromAgreementsAsync(agreementId, mediaItemIds);
            if (removedItems.Count > 0)
                NotifyCacheChange(CacheEventType.AgreementFilesDeleted);

            return removedItems;
        }

    }
}
