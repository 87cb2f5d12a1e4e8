using System;

using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.Common.Conversion
{
    /// <summary>
    /// The media converter interface.
    /// </summary>
    [Obsolete("Use IMediaConverter2 or IMediaConverterBase instead")]
    public interface IMediaConverter : IMediaConverterBase
    {
        /// <summary>
        /// Creates the file name.
        /// This formats should include all metadata/fields of <paramref name="mediaItem"/> that is impared 
        /// by the conversion perform by this converter.  In most cases a file isn't unique unless it contains fields
        /// like id or modified.
        /// </summary>
        /// <param name="mediaItem">media item to use as input.</param>
        /// <param name="format">format to use as output.</param>
        /// <returns>
        /// The file name in the form: 42_profile_ba74d2f2af38802684a258f57c95ec72.jpeg
        /// </returns>
        string CalculateMediaName(DbMediaItem mediaItem, MediaFormatBase format);

        /// <summary>
        /// Gets the content type for the output file. Note this content type has to be one of the values given by the static method 
        /// MimeTypeMap.GetMimeType.
        /// </summary>
        /// <param name="mediaItem">The media item.</param>
        /// <param name="format">The format.</param>
        /// <returns>
        /// The content type.
        /// </returns>
        string CalculateContentType(DbMediaItem mediaItem, MediaFormatBase format);

    }
}
