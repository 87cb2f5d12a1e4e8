/*
 * Caches the full language list under one key and answers single lookups by filtering that cached
 * list. Create and Delete go to the wrapped repository and then raise a cache event. CacheChanged
 * reacts to those events by dropping the list, so the next read reloads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal class LanguageCachedRepository : IvCachedRepositoryBase<ILanguageRepository>, ILanguageRepository
    {
        const string LanguageCacheKey = "Languages";
        public LanguageCachedRepository(ILanguageRepository languageRepository) : base(languageRepository)
        {
        }

        protected override void CacheChanged(object sender, CacheEventType type, object args)
        {
            // Only Create and Remove events evict the list; other event types leave it in place.
            if (type == CacheEventType.Create || type == CacheEventType.Remove)
            {
                Cache.Remove(LanguageCacheKey);
            }
        }

        public virtual IList<DbLanguage> GetAll()
        {
            return Cache.GetOrCreate(LanguageCacheKey, () => Repository.GetAll());
        }

        public virtual void Create(DbLanguage language)
        {
            language.LanguageCode = language.LanguageCode.ToLower();
            Repository.Create(language);
            NotifyCacheChange(CacheEventType.Create);
        }

        public virtual DbLanguage Get(int languageId)
        {
            // Lookups scan the cached list and return null on a miss. The database is only queried
            // when the list itself is not cached.
            return GetAll().FirstOrDefault(language => language.LanguageId == languageId);
        }

        public virtual DbLanguage Get(string languageCode)
        {
            // Matching ignores case, so "EN" finds a stored "en".
            return GetAll().FirstOrDefault(l => l.LanguageCode.Equals(languageCode, StringComparison.CurrentCultureIgnoreCase));
        }

        public virtual void Delete(int id)
        {
            Repository.Delete(id);
            NotifyCacheChange(CacheEventType.Remove, id);
        }
    }
}
