/*
 * Stores collections and their membership rows in the database, opening a fresh context from
 * CreateContext in every method so no tracked entity outlives a call. Membership lives in separate
 * CollectionMedia rows keyed by collection id and media item id. AddItemsToCollection and
 * RemoveItemsFromCollection edit those rows, and Delete removes them before removing the
 * collection itself. GetById and GetAll fill NumberOfItems by counting the rows. Each write method
 * ends with a single SaveChanges, so its changes go to the database together.
 */
using QuasaRo.Common.Extensions;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess.Properties;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Collection repository
    /// </summary>
    internal class CollectionRepository : IvRepositoryBase, ICollectionRepository
    {
        /// <summary>
        /// Create new collection
        /// </summary>
        /// <param name="item"></param>
        public virtual void Create(DbCollection item)
        {
            using (var context = CreateContext())
            {
                context.Collections.Add(item);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Add items to collection
        /// </summary>
        /// <param name="collectionId"></param>
        /// <param name="mediaItemIds"></param>
        public virtual void AddItemsToCollection(int collectionId, params int[] mediaItemIds)
        {
            using (var context = CreateContext())
            {
                // Loads only this collection's rows whose media id is in the argument; Contains
                // becomes an IN filter, so an empty array matches nothing and the method saves no
                // changes.
                var alreadyAddedItems = context.CollectionMedia.Where(c => c.CollectionId == collectionId && mediaItemIds.Contains(c.MediaItemId)).ToList();
                // Skips ids that already have a row: with stored rows for items 3 and 5, a call
                // with 3, 4, 5 adds only a row for 4.
                foreach (var i in mediaItemIds.Where(i => !alreadyAddedItems.Select(a => a.MediaItemId).Contains(i)))
                {
                    context.CollectionMedia.Add(new DbCollectionMedia { CollectionId = collectionId, MediaItemId = i });
                }

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Remove items from collection
        /// </summary>
        /// <param name="collectionId"></param>
        /// <param name="mediaItemIds"></param>
        public virtual void RemoveItemsFromCollection(int collectionId, params int[] mediaItemIds)
        {
            using (var context = CreateContext())
            {
                // Ids that have no row in this collection are ignored, so removing absent items
                // does nothing.
                var alreadyAdded = context.CollectionMedia.Where(c => c.CollectionId == collectionId && mediaItemIds.Contains(c.MediaItemId)).ToList();
                context.CollectionMedia.RemoveRange(alreadyAdded);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Get media items in collection
        /// </summary>
        /// <param name="collectionId"></param>
        /// <returns></returns>
        public virtual IList<DbCollectionMedia> GetCollectionMedia(int collectionId)
        {
            using (var context = CreateContext())
            {
                // ToList runs the query before the using block disposes the context.
                return context.CollectionMedia.Where(cm => cm.CollectionId == collectionId).ToList();
            }
        }

        /// <summary>
        /// Get collection data
        /// </summary>
        /// <param name="id">Id</param>
        /// <returns></returns>
        public virtual DbCollection GetById(int id)
        {
            using (var context = CreateContext())
            {
                var collection = context.Collections.Find(id);
                if (collection != null)
                {
                    // NumberOfItems is not stored with the collection; it is filled from a count
                    // of membership rows. A missing id skips this and returns null.
                    collection.NumberOfItems = context.CollectionMedia.Count(cm => cm.CollectionId == id);
                }

                return collection;
            }
        }

        /// <summary>
        /// Delete collection
        /// </summary>
        /// <param name="id"></param>
        public virtual void Delete(int id)
        {
            using (var context = CreateContext())
            {
                var collection = context.Collections.Find(id);
                if (collection == null)
                {
                    throw new System.ArgumentException(Resources.CollectionRepository_Delete_Cannot_find_any_Collection_with_the_supplied_id, "id");
                }

                // The membership rows and the collection are removed in the same SaveChanges, so
                // no CollectionMedia row is left pointing at a deleted collection.
                var alreadyAdded = context.CollectionMedia.Where(c => c.CollectionId == id);
                context.CollectionMedia.RemoveRange(alreadyAdded);
                context.Collections.Remove(collection);

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Update collection
        /// </summary>
        /// <param name="item"></param>
        public virtual void Update(DbCollection item)
        {
            using (var context = CreateContext())
            {
                var collection = context.Collections.Find(item.Id);
                if (collection == null)
                {
                    throw new System.ArgumentException(Resources.CollectionRepository_Delete_Cannot_find_any_Collection_with_the_supplied_id, "item");
                }

                // Only Name is copied from the argument; no other field of item is written.
                collection.Name = item.Name;
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Get all collections
        /// </summary>
        /// <returns></returns>
        public virtual IList<DbCollection> GetAll()
        {
            using (var context = CreateContext())
            {
                var collections = context.Collections.OrderBy(m => m.Name).ToList();
                // One grouped query counts rows per collection id, instead of one count query per
                // collection.
                var collectionNumberOfItems = context
                                    .CollectionMedia
                                    .GroupBy(m => m.CollectionId)
                                    .ToDictionary(d => d.Key, d => d.Count());
                foreach (var collection in collections)
                {
                    // A collection with no membership rows is absent from the dictionary and keeps
                    // the NumberOfItems it was loaded with.
                    if (collectionNumberOfItems.ContainsKey(collection.Id))
                    {
                        collection.NumberOfItems = collectionNumberOfItems[collection.Id];
                    }
                }

                return collections;
            }
        }
    }
}
