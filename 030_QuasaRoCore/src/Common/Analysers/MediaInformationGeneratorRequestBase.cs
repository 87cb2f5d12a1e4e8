/*
 * Request objects passed to IMediaInformationGenerator2. A shared base carries the content
 * reference and publish info. The original-media request adds storage and stored metadata, and the
 * converted-media request adds the original Media, the converter and the target format.
 */
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Storage;

namespace QuasaRo.Core.Common.Analysers
{
    public abstract class MediaInformationGeneratorRequestBase
    {
        public DbMediaContentReference Reference { get; set; }

        /// <summary>
        /// Use CorePublishInfo instead
        /// </summary>
        [System.Obsolete("Use CorePublishInfo instead", true)]
        public PublishInfo PublishInfo { get; set; }

        /// <summary>
        /// Replaces the obsolete PublishInfo, whose Obsolete attribute is marked as an error, so
        /// any compiled use of that property fails.
        /// </summary>
        public CorePublishInfo CorePublishInfo { get; set; }
    }

    public class OriginalMediaInformationRequest : MediaInformationGeneratorRequestBase
    {
        public IMediaStorage MediaStorage { get; set; }

        public System.Collections.Generic.IList<DbMetadata> Metadata { get; set; }
    }

    public class ConvertedMediaInformationRequest : MediaInformationGeneratorRequestBase
    {
        public Media OriginalMedia { get; set; }

        public IMediaConverterBase Converter { get; set; }

        public IMediaFormat Format { get; set; }
    }
}
