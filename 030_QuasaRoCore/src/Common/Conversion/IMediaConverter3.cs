/*
 * A converter contract that adds content type and output file name calculation to the base
 * conversion members.
 */
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.Common.Conversion
{
    public interface IMediaConverter3 : IMediaConverterBase
    {
        string CalculateContentType(DbMediaContentReference originalContentReference, MediaFormatBase format);

        /// <summary>
        /// Unlike the name methods of IMediaConverter and IMediaConverter2, this one also receives
        /// a content type.
        /// </summary>
        string CalculateMediaName(DbMediaContentReference originalContentReference, MediaFormatBase format, string contentType);
    }
}
