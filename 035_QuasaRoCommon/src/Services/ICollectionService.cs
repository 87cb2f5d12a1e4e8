/*
 * Collection operations on top of IService: list all, fetch and delete by id, save, and change
 * which media items belong to a collection.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.Common.Services
{
    public interface ICollectionService : IService
    {
        IList<Collection> GetAll();
        Collection GetById(int id);
        void Delete(int id);
        Collection Save(Collection collection);
        /// <summary>
        /// Membership changes take arrays of media item ids, so many items move in one call.
        /// </summary>
        void AddItemsToCollection(int collectionId, int[] mediaItemIds);
        void RemoveItemsFromCollection(int collectionId, int[] mediaItemIds);
    }
}
