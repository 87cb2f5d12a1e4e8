using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// Interface for handling Mediaformats
    /// </summary>
    public interface IMediaFormatService : QuasaRo.Common.Services.IMediaFormatService
    {
        /// <summary>
        /// Removes the formats that have been flagged as deleted.
        /// </summary>
        void CleanUpDeletedFormats();
        /// <summary>
        /// Ensures that the thumb nails still exists, if not they will be added again.
        /// </summary>
        /// <returns>True if a media formats has been updated otherwise false.</returns>
        bool EnsureFormatsAreMarkedForIndexing();

        /// <summary>
        /// Get the media format based on the specified index format.
        /// </summary>
        /// <param name="indexFormat">The index format.</param>
        /// <returns>MediaFormat.</returns>
        QuasaRo.Common.Data.MediaFormatBase GetIndexedFormat(IndexFormat indexFormat);
        
    }
}
