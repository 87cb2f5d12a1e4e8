using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;

namespace QuasaRo.Common.Services
{
    /// <summary>
    /// The service for the Media Vault media model
    /// </summary>
    /// <remarks>
    /// To make this information available see <see cref="IServiceFactory.GetService{T}"/> and specify <see cref="IMediaService"/> as T
    /// </remarks>
    public interface IMediaService : IService
    {
        /// <summary>
        /// Returns the items that match the query.
        /// </summary>
        List<MediaItem> Find(MediaItemQuery query);

        /// <summary>
        /// Saves the provided MediaItems
        /// </summary>
        /// <param name="mediaItems">The items to save</param>
        /// <param name="saveOptions">What should be included when saving the provided MediaItems</param>
        void Save(IList<MediaItem> mediaItems, MediaServiceSaveOptions saveOptions);

        /// <summary>
        /// Deletes the specified MediaItem
        /// </summary>
        /// <param name="mediaItemId">The id of the MediaItem to delete</param>
        void DeleteMediaItem(int mediaItemId);

        /// <summary>
        /// Deletes several items in one call.
        /// </summary>
        void DeleteMediaItems(List<int> mediaItemIds);

        /// <summary>
        /// Ensures that options for population of virtual properties on a <see cref="MediaItem"/> are respected
        /// </summary>
        /// <param name="q">The original <see cref="MediaItemPopulationQuery"/></param>
        /// <returns>A <see cref="MediaItemPopulationQuery"/> that has been optimized</returns>
        MediaItemPopulationQuery PreparePopulateQuery(MediaItemPopulationQuery q);

        /// <summary>
        /// Create the publishing source if it not already exits. If publishingSourceIdentifier is null or empty exception will be thrown.
        /// </summary>
        /// <param name="publishingSourceIdentifier">Publishing source to create.</param>
        void EnsurePublishingSource(string publishingSourceIdentifier);

        /// <summary>
        /// Deleted items, paged with skip and take.
        /// </summary>
        IList<MediaItem> GetDeletedMedia(int skip, int take);

        /// <summary>
        /// Restores a deleted item.
        /// </summary>
        void UndeleteMedia(int id);

        /// <summary>
        /// Marks a deleted item for cleanup.
        /// </summary>
        void QueueForCleanup(int id);
    }
}
