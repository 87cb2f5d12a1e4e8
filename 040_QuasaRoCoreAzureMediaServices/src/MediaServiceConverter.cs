/*
 * Converts media held in an Azure Media Services storage into thumbnails, player JSON or the
 * original content. It chooses PNG for thumbnail formats and JSON for everything else. JSON output
 * is named after the source without its extension. Conversion looks up the engine for the source's
 * MediaStorageTypeId in MediaServicesConverterEngineCache and dispatches on the target format's
 * type.
 */
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Util;
using System;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Conversion;
using QuasaRo.Core.Service.Jobs;

namespace QuasaRo.Core.AzureMediaServices
{
    public class MediaServiceConverter : MediaConverterBase, IReusableContentMediaConverter
    {
        public override string CalculateContentType(DbMediaContentReference originalContentReference, MediaFormatBase format)
        {
            if (format is ThumbnailFormat) return "image/png";
            return "application/json";
        }

        /// <summary>
        /// Only JSON output gets the extension-less source name. Other types use the base naming.
        /// </summary>
        public override string CalculateMediaName(DbMediaContentReference originalContentReference, MediaFormatBase format, string contentType)
        {
            if (contentType == "application/json")
            {
                return MediaNameUtil.GetMediaNameWithoutExtension(originalContentReference.Name);
            }
            return base.CalculateMediaName(originalContentReference, format, contentType);
        }

        public override MediaContent Convert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat, AreaOfInterest areaOfInterest, ExportMetadataInfo exportMetadataInfo)
        {
            // A source without a storage type cannot be converted, unlike in CanConvert, where it
            // is accepted based on its content type.
            if (!sourceReference.MediaStorageTypeId.HasValue) throw new QuasaRoConversionException("MediaStorageTypeId is not set for source " + sourceReference.MediaContentReferenceId);

            var engine = MediaServicesConverterEngineCache.Instance.GetConverterEngine(sourceReference.MediaStorageTypeId.Value);
            // A missing engine is an error here, whereas CanConvert just returns false.
            if (engine == null) throw new QuasaRoConversionException(string.Format("Cannot get engine for MediaStorageType id {0}", sourceReference.MediaStorageTypeId.Value));

            // Thumbnail formats are checked first, then web media formats. Any other target gets
            // the original content from the engine.
            var thumbnailFormat = targetFormat as ThumbnailFormat;
            if (thumbnailFormat != null)
            {
                return engine.ConvertThumbnail(sourceReference, thumbnailFormat);
            }
            var mediaFormat = targetFormat as WebMediaFormat;
            if (mediaFormat != null)
            {
                return engine.ConvertVideo(sourceReference, mediaFormat);
            }
            return engine.GetOriginalContent(sourceReference);
        }

        public override bool CanConvert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat)
        {
            // Source hasn't been stored when conversion for importing.
            if (!sourceReference.MediaStorageTypeId.HasValue) return MediaServiceStorage.CanStoreMediaBasedOnContentType(sourceReference.ContentType);

            // Once stored, the answer depends only on an engine existing for the storage type, not
            // on the target format.
            var engine = MediaServicesConverterEngineCache.Instance.GetConverterEngine(sourceReference.MediaStorageTypeId.Value);
            if (engine == null) return false;

            return true;
        }

        /// <summary>
        /// Only web media formats are applied, and that work is delegated to ImageConverter. Every
        /// other format leaves the media untouched.
        /// </summary>
        public override void ApplyFormatOnMedia(IMediaFormat format, Media media)
        {
            if (format is WebMediaFormat)
            {
                ImageConverter.ApplyFormatOnMedia(format, media);
            }
        }
    }

}
