using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.Common.Services
{
    /// <summary>
    /// Conversions of media formats derived from an item.
    /// </summary>
    public interface IMediaConversionService : IService
    {
        /// <summary>
        /// Returns the content references of all formats of the item.
        /// </summary>
        IList<MediaContentReference> GetMediaContentReferences(int mediaItemId);

        /// <summary>
        /// Deletes media format conversion files of a media item to trigger regeneration
        /// </summary>
        /// <param name="mediaItemId">The media item id of the media to remove conversions for</param>
        /// <param name="mediaFormats">
        ///     Select media formats to invalidate. IF omitted, conversions for all media formats will be
        ///     invalidated
        /// </param>
        void InvalidateConversion(int mediaItemId, IEnumerable<int> mediaFormats);

        /// <summary>
        /// Clear media information of a media item
        /// </summary>
        /// <param name="mediaItemId">The media item id of the media to clear media information for</param>
        /// <param name="mediaFormats">
        ///     Select media formats to clear media information from. IF omitted, media information for all media formats
        ///     will be cleared
        /// </param>
        void ClearMediaInformation(int mediaItemId, IEnumerable<int> mediaFormats);
    }
}
