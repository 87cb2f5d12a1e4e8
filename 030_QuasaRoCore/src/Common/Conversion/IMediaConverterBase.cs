using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using MediaContent = QuasaRo.Core.Common.Data.MediaContent;

namespace QuasaRo.Core.Common.Conversion
{
    /// <summary>
    /// The common contract shared by every converter version, used by the application cache to list
    /// active converters.
    /// </summary>
    public interface IMediaConverterBase : ICorePlugin
    {
        /// <summary>
        /// Produces the converted content for one source reference in the target format, using an
        /// optional area of interest and metadata export settings.
        /// </summary>
        MediaContent Convert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat, AreaOfInterest areaOfInterest, ExportMetadataInfo exportMetadataInfo);

        /// <summary>
        /// Lets a caller check whether this converter handles the pair before it calls Convert.
        /// </summary>
        bool CanConvert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat);

        /// <summary>
        /// Apply the format and media settings to the media object
        /// </summary>
        /// <param name="format"></param>
        /// <param name="media"></param>
        void ApplyFormatOnMedia(IMediaFormat format, Media media);
    }
}
