/*
 * Wraps an IMediaEditorRepository with a cache. The list of all media editor types is kept under
 * one key. Registering a new editor writes through to the inner repository and then raises a
 * Flush, so the cached list is dropped and the next read reloads it from the store.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Editors;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public class MediaEditorCachedRepository : CachedRepositoryBase<IMediaEditorRepository>,IMediaEditorRepository
    {
        private const string MediaEditorCacheKey = "MediaEditors";

        public MediaEditorCachedRepository() : this(new MediaEditorRepository())
        {
        }

        internal MediaEditorCachedRepository(IMediaEditorRepository repository) : base(repository)
        {
        }

        protected override void CacheChanged(object sender, CacheEventType type, object args)
        {
            // Only Flush is handled; other cache events leave the cached list in place.
            switch (type)
            {
                    case CacheEventType.Flush:
                    Cache.Remove(MediaEditorCacheKey);
                    break;
            }
        }
        
        [Obsolete("Use IInnerMediaEditorSerive.ActiveMediaEditors instead.")]
        public IList<CorePluginInfo<IMediaEditor>> GetActiveMediaEditors(QuasaRo.Common.Services.IServiceFactory serviceFactory)
        {
            // Not cached: each call goes straight to the inner repository.
            return Repository.GetActiveMediaEditors(serviceFactory);
        }

        public void RegisterMediaEditor(Type type, int priority)
        {
            Repository.RegisterMediaEditor(type, priority);
            NotifyCacheChange(CacheEventType.Flush);
        }

        public IList<DbMediaEditorType> GetAllMediaEditorTypes()
        {
            return Cache.GetOrCreate(MediaEditorCacheKey, Repository.GetAllMediaEditorTypes);
        }
    }
}
