using System;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// Interface for handling MediaConversions.
    /// </summary>
    public interface IMediaConversionService : QuasaRo.Common.Services.IMediaConversionService
    {
        /// <summary>
        /// Gets the media converter of the supplied type.
        /// </summary>
        /// <param name="type">The type of the media converter.</param>
        /// <returns>The media converter.</returns>
        IMediaConverterBase GetMediaConverter(Type type);
        /// <summary>
        /// Marks content of the given original type for regeneration by the given converter type.
        /// Returns a count.
        /// </summary>
        int MarkContentForRegenerate(string originalContentType, int acceptableConverterTypeId);
        /// <summary>
        /// Marks all content in one storage for regeneration. Returns a count.
        /// </summary>
        int MarkContentInStorageForRegenerate(int storageId);
    }
}
