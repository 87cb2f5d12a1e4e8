/*
 * Media converter for content held in Lantavan Play storage. Thumbnails are PNG, and every other
 * format is a JSON player description named after the original. Convert looks up the converter
 * engine cached for the reference's media storage type id and dispatches on the format type:
 * thumbnail, web media (video or audio), or the original content. CanConvert accepts a reference
 * without a storage type only if Lantavan Play storage can hold its content type.
 */
using System;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Conversion;
using QuasaRo.Core.Util;

namespace QuasaRo.Core.Lantavan.Play
{
	public class LantavanPlayConverter : MediaConverterBase, IReusableContentMediaConverter
	{
		public override string CalculateContentType(DbMediaContentReference originalContentReference, MediaFormatBase format)
		{
			// A ThumbnailFormat gives image/png; a WebMediaFormat or any other format gives
			// application/json.
			if (format is ThumbnailFormat) return "image/png";

			return "application/json";
		}

		public override string CalculateMediaName(DbMediaContentReference originalContentReference, MediaFormatBase format, string contentType)
		{
			// Only JSON results get the original name without its extension; thumbnails use the
			// base naming.
			if (contentType == "application/json")
			{
				return QuasaRo.Core.Util.MediaNameUtil.GetMediaNameWithoutExtension(originalContentReference.Name);
			}

			return base.CalculateMediaName(originalContentReference, format, contentType);
		}

		public override MediaContent Convert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat, AreaOfInterest areaOfInterest, ExportMetadataInfo exportMetadataInfo)
		{
			// Without a storage type id no engine can be chosen, so conversion fails here.
			if (sourceReference.MediaStorageTypeId == null)
			{
				throw new QuasaRoConversionException("MediaStorageTypeId is not set for source " + sourceReference.MediaContentReferenceId);
			}

			LantavanPlayConverterEngine converterEngine = LantavanPlayConverterEngineCache.Instance.GetConverterEngine(sourceReference.MediaStorageTypeId.Value);

			// The cache returns null when the id does not point at a LantavanPlayStorage.
			if (converterEngine == null)
			{
				throw new QuasaRoConversionException($"Cannot get engine for MediaStorageType id {sourceReference.MediaStorageTypeId.Value}");
			}

			if (targetFormat is ThumbnailFormat thumbnailFormat)
			{
				return converterEngine.ConvertThumbnail(sourceReference, thumbnailFormat);
			}
			
			// Video/audio content
			if (targetFormat is WebMediaFormat webMediaFormat)
			{
				return converterEngine.ConvertVideo(sourceReference, webMediaFormat);
			}

			// Formats that are neither thumbnail nor web media get the original asset content
			// unchanged.
			return converterEngine.GetOriginalContent(sourceReference);
		}

		public override bool CanConvert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat)
		{
			// A reference with no storage type is judged by content type alone; otherwise the only
			// test is whether an engine exists.
			if (sourceReference.MediaStorageTypeId == null) return LantavanPlayStorage.CanStoreMediaBasedOnContentType(sourceReference.ContentType);

			if (LantavanPlayConverterEngineCache.Instance.GetConverterEngine(sourceReference.MediaStorageTypeId.Value) == null)
			{
				return false;
			}

			return true;
		}

		public override void ApplyFormatOnMedia(IMediaFormat format, Media media)
		{
			//When getting video/audio content, apply web format (for stream correct video/audio)
			if (format is WebMediaFormat)
			{
				// Only web formats change the media; other formats leave it as it is.
				ImageConverter.ApplyFormatOnMedia(format, media);
			}
		}
	}
}
