/*
 * Wraps another collection repository and puts a cache in front of its reads. Single collections
 * are cached under "Item" plus the id and the full list under "All", both with a one-day absolute
 * expiry. Every write goes first to the wrapped repository and then raises a cache-change event
 * carrying the collection id. CacheChanged reacts to these events by dropping the keys the write
 * affected. Collection media are read straight through, without caching.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal class CollectionCachedRepository : IvCachedRepositoryBase<ICollectionRepository>, ICollectionRepository
    {
        #region Constants

        private const string ItemKeyName = "Item";
        private const string AllKeyName = "All";

        #endregion Constants

        #region Constructors

        public CollectionCachedRepository(ICollectionRepository repository)
            : base(repository)
        {
        }
        #endregion Constructors

        /// <summary>
        /// Keys are built by appending the id's string form, so an event argument of 7 removes
        /// "Item7" and "All". A create removes only "All", and a null argument yields the bare
        /// "Item" key.
        /// </summary>
        protected override void CacheChanged(object sender, CacheEventType type, object args)
        {
            switch (type)
            {
                case CacheEventType.DbCollectionCreated:
                    Cache.Remove(AllKeyName);
                    break;
                case CacheEventType.DbCollectionDeleted:
                    Cache.Remove(ItemKeyName + (args?.ToString()));
                    Cache.Remove(AllKeyName);
                    break;
                case CacheEventType.DbCollectionModified:
                    Cache.Remove(ItemKeyName + (args?.ToString()));
                    Cache.Remove(AllKeyName);
                    break;
            }
        }

        public virtual void Create(DbCollection item)
        {
            Repository.Create(item);
            NotifyCacheChange(CacheEventType.DbCollectionCreated, item.Id);
        }

        public virtual DbCollection GetById(int id)
        {
            // The id is appended to the key, so id 7 is cached under "Item7".
            return Cache.GetOrCreateAbsoluteCache(ItemKeyName + id, TimeSpan.FromDays(1), () => Repository.GetById(id));
        }


        public virtual void Delete(int id)
        {
            Repository.Delete(id);
            NotifyCacheChange(CacheEventType.DbCollectionDeleted, id);
        }

        public virtual void Update(DbCollection item)
        {
            Repository.Update(item);
            NotifyCacheChange(CacheEventType.DbCollectionModified, item.Id);
        }

        public virtual IList<DbCollection> GetAll()
        {
            return Cache.GetOrCreateAbsoluteCache(AllKeyName, TimeSpan.FromDays(1), () => Repository.GetAll());
        }

        public virtual void AddItemsToCollection(int collectionId, params int[] mediaItemIds)
        {
            Repository.AddItemsToCollection(collectionId, mediaItemIds);
            // Adding or removing media items is reported as a modification, so the cached entry
            // for that collection and the full list are both dropped.
            NotifyCacheChange(CacheEventType.DbCollectionModified, collectionId);            
        }

        public virtual void RemoveItemsFromCollection(int collectionId, params int[] mediaItemIds)
        {
            Repository.RemoveItemsFromCollection(collectionId, mediaItemIds);
            NotifyCacheChange(CacheEventType.DbCollectionModified, collectionId);            
        }

        public virtual IList<DbCollectionMedia> GetCollectionMedia(int collectionId)
        {
            // Always goes to the wrapped repository, so this result reflects the latest stored
            // state regardless of what is cached.
            return Repository.GetCollectionMedia(collectionId);
        }
    }
}
