using System;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Util;

namespace QuasaRo.Core.Conversion
{
    public abstract class MediaConverterBase : IMediaConverter3
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MediaConverterBase));

        protected IServiceFactory ServiceFactory { get; private set; }
        protected QuasaRo.Core.Common.Services.IMediaContentService MediaContentService { get; private set; }

        public virtual void Init(IServiceFactory serviceFactory)
        {
            ServiceFactory = serviceFactory;
            MediaContentService = ServiceFactory.GetService<QuasaRo.Core.Common.Services.IMediaContentService>();
        }

        public abstract string CalculateContentType(DbMediaContentReference originalContentReference, MediaFormatBase format);

        /// <summary>
        /// Builds the output file name. An extension taken from the last ChangeOutputFormatEffect
        /// wins; otherwise the extension is derived from the format's output type.
        /// </summary>
        public virtual string CalculateMediaName(DbMediaContentReference originalContentReference, MediaFormatBase format, string contentType)
        {
            string newExtension = null;
            try
            {
                if (format is TransformableFormat transformableFormat)
                {
                    string changeToContentType = transformableFormat.Effects.OfType<ChangeOutputFormatEffect>().LastOrDefault()?.ContentType;
                    // Special output-type content types are skipped here and handled by the
                    // output-type path below.
                    if (!string.IsNullOrEmpty(changeToContentType) && !changeToContentType.IsContentTypeASpecialMediaFormatOutputType())
                    {
                        string subType = QuasaRo.Common.Lib.Web.ContentTypeUtil.GetSubType(changeToContentType);

                        string potentialNewExtension = null;
                        if (subType != null)
                        {
                            potentialNewExtension = $".{subType}";
                        }

                        var newExtensionMatch = MediaContentService.LookupExtensions(changeToContentType);
                        if (newExtensionMatch != null && newExtensionMatch.Count > 0)
                        {
                            // The subtype extension (for example ".png") is used only if it
                            // appears among the known extensions, compared case-insensitively.
                            // Otherwise the first known extension is used.
                            if (potentialNewExtension != null && newExtensionMatch.Contains(potentialNewExtension, StringComparer.CurrentCultureIgnoreCase))
                            {
                                // If the potential new extension match the list of well known extension we use it.
                                newExtension = potentialNewExtension;
                            }
                            else
                            {
                                // Otherwise we pick the first well know extension found.
                                newExtension = newExtensionMatch.FirstOrDefault();
                            }
                        }
                        else
                        {
                            newExtension = potentialNewExtension;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure here is logged, not rethrown, and the name falls back to the
                // output-type extension.
                Log.Error("Cannot calculate new extension using the ChangeOutputFormatEffect", e);
            }

            string nameWithoutExtension = MediaNameUtil.GetMediaNameWithoutExtension(originalContentReference.Name);
            string originalExtension = MediaNameUtil.GetExtension(originalContentReference.Name);
            string extension = originalExtension;
            if (string.IsNullOrEmpty(newExtension))
            {
                var converdedOutputType = format.CalculateOutputType();
                // The fallback extension comes from the original extension combined with the
                // calculated output type.
                newExtension = MediaNameUtil.GetExtension(extension, converdedOutputType);
            }

            return nameWithoutExtension + newExtension;
        }

        /// <summary>
        /// Converts the source media to the target format.
        /// </summary>
        /// <param name="sourceReference">Reference to the source media</param>
        /// <param name="targetFormat">Target format for converting</param>
        /// <param name="areaOfInterest">Area of interest</param>
        /// <param name="exportMetadataInfo">Export metadata information</param>
        /// <returns>Converted media or null if not converted</returns>
        public abstract MediaContent Convert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat, AreaOfInterest areaOfInterest, ExportMetadataInfo exportMetadataInfo);

        public abstract bool CanConvert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat);

        public abstract void ApplyFormatOnMedia(IMediaFormat format, Media media);
    }
}
