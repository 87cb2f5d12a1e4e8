using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Common.Services;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// Type of media services.    
    /// </summary>
    public interface IMediaService : QuasaRo.Common.Services.IMediaService
    {
        /// <summary>
        /// Gets a specific media item
        /// </summary>
        /// <param name="mediaItemId">The media item id.</param>
        DbMediaItem GetMediaItem(int mediaItemId);

        /// <summary>
        /// Updates a media item
        /// </summary>
        /// <param name="mediaItem">The media item to save.</param>
        [System.Obsolete("Use Update instead")]
        void UpdateMediaItem(DbMediaItem mediaItem);

        /// <summary>
        /// Creates a new media item
        /// </summary>
        /// <param name="item">The media item to create.</param>
        void Create(DbMediaItem item);

        /// <summary>
        /// Updates a media item
        /// </summary>
        /// <param name="mediaItem">The media item to save.</param>
        void Update(DbMediaItem mediaItem);

        /// <summary>
        /// Saves the media described by the request and returns the outcome in a response object.
        /// </summary>
        MediaServiceSaveResponse Save(MediaServiceSaveRequest request);
    }
}
