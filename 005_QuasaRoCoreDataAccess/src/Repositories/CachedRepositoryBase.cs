using System;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Core.Common;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Caching decorator over a repository. The cache is keyed by the decorator type, changes are
    /// announced through CacheEventHub and every event reaches CacheChanged.
    /// </summary>
    public abstract class CachedRepositoryBase<T> : IRepository where T : IRepository
    {
        protected CachedRepositoryBase(T repository)
        {
            Repository = repository;
            Cache = new CoreCacheHelper(GetType());
            CacheEventHub.Instance.Trigger += OnCacheEvent;
        }

        /// <summary>
        /// The wrapped repository that does the real work.
        /// </summary>
        public T Repository { get; }

        protected CacheHelper Cache { get; }

        protected void NotifyCacheChange(CacheEventType type)
        {
            NotifyCacheChange(type, null);
        }

        protected void NotifyCacheChange(CacheEventType type, object args)
        {
            CacheEventHub.Instance.Notify(this, type, args);
        }

        /// <summary>
        /// Called for every event on the hub, including the ones this decorator raised.
        /// </summary>
        protected virtual void CacheChanged(object sender, CacheEventType type, object args)
        {
        }

        private void OnCacheEvent(object sender, CacheEventArgs e)
        {
            CacheChanged(sender, e.EventType, e.Argument);
        }
    }
}
