using System.Collections.Generic;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Collection repository interface.
    /// </summary>
    public interface ICollectionRepository : IIvRepositoryBase
    {
        /// <summary>
        /// Creates new instance of <see cref="DbCollection"/>
        /// </summary>
        /// <param name="item">The instance of <see cref="DbCollection"/> to create.</param>
        void Create(DbCollection item);

        /// <summary>
        /// Gets the collection by the id.
        /// </summary>
        /// <param name="id">The id of the colelction.</param>
        /// <returns>Collection with given id.</returns>
        DbCollection GetById(int id);

        /// <summary>
        /// Adds the given media items to the given collection.
        /// </summary>
        /// <param name="collectionId">Collection id.</param>
        /// <param name="mediaItemIds">Media item ids.</param>
        void AddItemsToCollection(int collectionId, params int[] mediaItemIds);

        /// <summary>
        /// Gets the media items that are associated with the collection.
        /// </summary>
        /// <param name="collectionId">Collection id.</param>
        /// <returns>Media items that are associated with given collection.</returns>
        IList<DbCollectionMedia> GetCollectionMedia(int collectionId);

        /// <summary>
        /// Deletes collection.
        /// </summary>
        /// <param name="id">id of the collection to delete</param>
        void Delete(int id);

        /// <summary>
        /// Updates the collection.
        /// </summary>
        void Update(DbCollection item);

        /// <summary>
        /// Gets all recents featured collections.
        /// </summary>
        /// <returns>All recents featured collections with images</returns>
        IList<DbCollection> GetAll();

        /// <summary>
        /// Removes the given media items from the given collection.
        /// </summary>
        /// <param name="collectionId">Collection id.</param>
        /// <param name="mediaItemIds">Media item ids.</param>
        void RemoveItemsFromCollection(int collectionId, params int[] mediaItemIds);
    }
}
