using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;

namespace QuasaRo.Common.Services
{
    /// <summary>
    /// Handles sharing of media
    /// </summary>
    public interface IMediaShareService : IService
    {
        /// <summary>
        /// Saves a <see cref="MediaShare"/>
        /// </summary>
        /// <param name="mediaShare">The <see cref="MediaShare"/> to save</param>
        /// <returns>The saved <see cref="MediaShare"/></returns>
        MediaShare Save(MediaShare mediaShare);

        /// <summary>
        /// Gets a <see cref="MediaShare"/> by id
        /// </summary>
        /// <param name="id">The id of the <see cref="MediaShare"/> to fetch</param>
        /// <param name="query">A query specifying how the requested <see cref="MediaShare"/> should be returned</param>
        /// <returns>The <see cref="MediaShare"/> with the supplied id or <see langword="null"/></returns>
        MediaShare Get(string id, MediaItemQuery query);

        /// <summary>
        /// Gets the shared items for all id's provided
        /// </summary>
        /// <param name="id">The id's of the <see cref="MediaShare"/> to fetch</param>
        /// <returns>The shares with the supplied id's</returns>
        IEnumerable<MediaShare> GetShares(IList<string> id);

        /// <summary>
        /// Find any <see cref="MediaShare"/> associated with the supplied <paramref name="mediaItemId"/>
        /// </summary>
        /// <param name="mediaItemId">The id of the <see cref="MediaItem"/> to get shares for</param>
        /// <returns>Any <see cref="MediaShare"/> associated with the supplied <paramref name="mediaItemId"/></returns>
        IEnumerable<MediaShare> FindShareByMediaItemId(int mediaItemId);
        /// <summary>
        /// Deletes a share by its id.
        /// </summary>
        void Delete(string shareId);
    }
}
