/*
 * Bundles a stored source reference, the media content service and a target format for one
 * conversion job.
 */
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Vidispine
{
    public class ConverterJobInfo
    {
        public DbMediaContentReference SourceReference { get; set; }

        public IMediaContentService MediaContentService { get; set; }

        public MediaFormatBase TargetFormat { get; set; }
    }
}
