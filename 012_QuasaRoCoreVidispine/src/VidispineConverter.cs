/*
 * Converts media kept in Vidispine storage into thumbnails and web video formats. CanConvert and
 * CanConvertToFormat gate each request by storage type, readable content, writable output type and
 * supported effects. Convert then asks the engine, cached per storage type id, whether the
 * conversion is done, returning GetConvertedContent's result, or starts it. Until a result is
 * returned, Convert throws a TemporaryConversionException carrying placeholder bytes, which are
 * loaded once from resources into static fields shared by every instance.
 */
using System;
using System.IO;
using System.Linq;
using QuasaRo.Abstractions;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Conversion;
using QuasaRo.Core.Util;
using QuasaRo.Core.Vidispine.Data;
using QuasaRo.Core.Vidispine.Properties;
using QuasaRo.Core.Vidispine.Storage;
using QuasaRo.Vidispine.Common.Data;
using ContentTypeUtil = QuasaRo.Common.Lib.Web.ContentTypeUtil;

namespace QuasaRo.Core.Vidispine
{
    public class VidispineConverter : MediaConverterBase, IReusableContentMediaConverter
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(VidispineConverter));

        /// <summary>
        /// Placeholder bytes are static, so all converter instances share one copy, filled on first
        /// use by the properties below.
        /// </summary>
        private static byte[] _tempThumbnail;

        private static byte[] _tempVideo;

        /// <summary>
        /// The null-coalescing assignment loads the resource only on the first read; later reads
        /// return the stored array.
        /// </summary>
        private static byte[] TempThumbnail
        {
            get
            {
                return _tempThumbnail ?? (_tempThumbnail = LoadDefaultThumbnailImage());
            }
        }

        private static byte[] TempVideo
        {
            get
            {
                return _tempVideo ?? (_tempVideo = LoadDefaultVideo());
            }
        }

        /// <summary>
        /// Encodes the embedded placeholder image as PNG into memory; ToArray copies the bytes out
        /// before the stream is disposed.
        /// </summary>
        private static byte[] LoadDefaultThumbnailImage()
        {
            Log.Debug("LoadDefaultThumbnailImage");
            using (var stream = new MemoryStream())
            {
                Properties.Resources.TemporaryVideoImage.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return stream.ToArray();
            }
        }

        private static byte[] LoadDefaultVideo()
        {
            Log.Debug("LoadDefaultVideo");
            return Properties.Resources.TemporaryVideo;
        }

        /// <summary>
        /// Image and thumbnail targets report image/jpeg. Others report their last
        /// ChangeOutputFormatEffect content type; a non-web format becomes null through the as
        /// cast, which CalculateVideoContentType accepts, so the source's content type is used.
        /// </summary>
        public override string CalculateContentType(DbMediaContentReference originalContentReference, MediaFormatBase format)
        {
            switch (format)
            {
                case ImageFormat _:
                case ThumbnailFormat _:
                {
                    return "image/jpeg";
                }
                // this will be a video format
                default:
                {
                    var videoContentType = CalculateVideoContentType(format as WebMediaFormat);
                    if (videoContentType != null)
                    {
                        return videoContentType;
                    }

                    return originalContentReference.ContentType;
                }
            }
        }

        /// <summary>
        /// Non-transformable targets and requests CanConvert rejects return null. Stored media
        /// whose conversion is complete returns the converted content; otherwise the conversion is
        /// started and control falls through to the temporary result.
        /// </summary>
        public override MediaContent Convert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat, AreaOfInterest areaOfInterest, ExportMetadataInfo exportMetadataInfo)
        {
            if (!(targetFormat is TransformableFormat transformableFormat))
            {
                return null;
            }

            if (!CanConvert(sourceReference, targetFormat))
            {
                return null;
            }

            // this means that the media is already stored at Vidispine
            if (sourceReference.MediaStorageTypeId.HasValue)
            {
                // The engine comes from a cache keyed by storage type id; null means the id does
                // not name a VidispineMediaStorage.
                var converterEngine = VidispineConverterEngineCache.GetConverterEngine(sourceReference.MediaStorageTypeId.Value, ServiceFactory);
                if (converterEngine == null)
                {
                    throw new QuasaRoException($"MediaStorageType with id {sourceReference.MediaStorageTypeId} is not a {nameof(VidispineMediaStorage)}");
                }

                if (converterEngine.IsConversionCompleted(sourceReference, targetFormat))
                {
                    return GetConvertedContent(sourceReference, targetFormat);
                }

                // Comes after the completion check so a finished conversion is returned rather
                // than started again.
                converterEngine.EnsureConversionIsStarted(sourceReference, MediaContentService, targetFormat);
            }

            // Reached whenever no finished result was returned, including media not yet in
            // storage: the exception carries placeholder content named from the source, using the
            // thumbnail placeholder for ThumbnailFormat and the video placeholder otherwise.
            throw new TemporaryConversionException { TemporaryContent = ConversionUtil.GenerateTemporaryContent(transformableFormat, sourceReference.Name, targetFormat is ThumbnailFormat ? TempThumbnail : TempVideo)};
        }

        /// <summary>
        /// Only non-thumbnail web formats get a recomputed name; other formats, and any exception
        /// while computing it, which is logged, fall back to the base implementation.
        /// </summary>
        public override string CalculateMediaName(DbMediaContentReference originalContentReference, MediaFormatBase format, string contentType)
        {
            if (format is WebMediaFormat webMediaFormat && !(format is ThumbnailFormat))
            {
                try
                {
                    string newExtension = null;
                    var newContentType = webMediaFormat.Effects.OfType<ChangeOutputFormatEffect>().LastOrDefault()?.ContentType;
                    string originalExtention;
                    if (!string.IsNullOrEmpty(newContentType))
                    {
                        // The subtype becomes a candidate suffix, e.g. "video/mp4" gives ".mp4".
                        var subTypeExtension = "." + ContentTypeUtil.GetSubType(newContentType);

                        // try to find exact match of current extension in list of extensions for new content type, is current extension in suggested list, use current extension as extension
                        var matchingExtensions = MediaContentService.LookupExtensions(newContentType);
                        // Example: "video/quicktime" gives ".quicktime"; if the lookup returns
                        // [".mov"], which lacks it, ".mov" is used. A null or empty lookup, or a
                        // list containing the suffix, keeps the suffix.
                        if (matchingExtensions != null && matchingExtensions.Count > 0 && !matchingExtensions.Contains(subTypeExtension, StringComparer.CurrentCultureIgnoreCase))
                        {
                            newExtension = matchingExtensions.FirstOrDefault();
                        }
                        else
                        {
                            newExtension = subTypeExtension;
                        }
                    }
                    
                    originalExtention = MediaNameUtil.GetExtension(originalContentReference.Name);
                    // Without a ChangeOutputFormatEffect content type the source's own extension
                    // is reused.
                    if (string.IsNullOrEmpty(newExtension))
                    {
                        newExtension = originalExtention;
                    }

                    return MediaNameUtil.GetMediaNameWithoutExtension(originalContentReference.Name) + newExtension;
                }
                catch (Exception e)
                {
                    Log.Error("Cannot calculate new extension using the ChangeOutputFormatEffect", e);
                }
            }

            return base.CalculateMediaName(originalContentReference, format, contentType);
        }

        /// <summary>
        /// Needs both a storage type id and parseable storage data, whose Id identifies the stored
        /// item for the engine; otherwise it throws.
        /// </summary>
        private MediaContent GetConvertedContent(DbMediaContentReference sourceReference, MediaFormatBase targetFormat)
        {
            var storageData = StorageData.Parse(sourceReference.MediaStorageValue);
            if (!sourceReference.MediaStorageTypeId.HasValue || null == storageData)
            {
                throw new QuasaRoException("sourceReference " + sourceReference.MediaContentReferenceId + " not yet stored.");
            }
            var converterEngine = VidispineConverterEngineCache.GetConverterEngine(sourceReference.MediaStorageTypeId.Value, ServiceFactory);
            if (converterEngine == null)
            {
                throw new QuasaRoException($"MediaStorageType with id {sourceReference.MediaStorageTypeId} is not a {nameof(VidispineMediaStorage)}");
            }
            // Thumbnails are tested before WebMediaFormat, so they take the image path even if
            // they would also match the web branch; their bytes come from the engine and go
            // through PerformImageConversion.
            if (targetFormat is ThumbnailFormat thumbnailFormat)
            {
                var imageBytes = converterEngine.GetConvertedData(storageData.Id, targetFormat, sourceReference);
                if (null == imageBytes)
                {
                    throw new QuasaRoException("Cannot get image/jpeg data from conversion");
                }
                return PerformImageConversion(sourceReference, imageBytes, thumbnailFormat);
            }

            if (targetFormat is WebMediaFormat webMediaFormat)
            {
                // Web formats are not downloaded: the result references the converted shape in
                // storage and is served by redirect.
                var info = converterEngine.GetConversionInfo(storageData.Id, targetFormat, sourceReference);
                if (null == info.Shape)
                {
                    throw new QuasaRoConversionException("Shape is missing from conversion info");
                }

                // First() throws if the shape lists no MIME type or no tag; the first entries set
                // content type, extension and tag, e.g. "video/mp4" gives ".mp4".
                var contentType = info.Shape.MimeType.First();
                var extension = "." + ContentTypeUtil.GetSubType(contentType);

                // Points to the converted item when the engine reports one, else the source item,
                // plus the shape's tag and parent item id, serialized as JSON into
                // MediaStorageValue.
                var media = new StorageData
                {
                    Id = info.ItemId ?? storageData.Id,
                    Tag = info.Shape.Tag.First(),
                    ParentItemId = info.ParentItemId
                };
                var result = new VidispineMediaContent(converterEngine.ApiHelper)
                {
                    ContentType = contentType,
                    Name = Path.ChangeExtension(sourceReference.Name, extension),
                    MediaStorageValue = media.ToJson()
                };
                // Set after the initializer, so GetVidispineRedirectUrl runs on an object whose
                // ContentType, Name and MediaStorageValue are already assigned.
                result.RedirectUrl = result.GetVidispineRedirectUrl();
                return result;
            }
            // Targets that are neither thumbnails nor web formats end here.
            throw new QuasaRoException("Requested format is not supported");
        }

        /// <summary>
        /// Wraps the fetched stream as HTTP content typed image/jpeg or image/png per
        /// GetPosterFormat, renames the source to match (e.g. "clip.mp4" becomes "clip.jpeg"), then
        /// lets ImageConverter apply the thumbnail format.
        /// </summary>
        private MediaContent PerformImageConversion(DbMediaContentReference sourceReference, Stream imageBytes, ThumbnailFormat thumbnailFormat)
        {
            var format = PosterUtil.GetPosterFormat(thumbnailFormat);
            var sourcePoster = new BinaryHttpMediaContent
            {
                ContentSource = new StreamedMediaContentSource(imageBytes),
                ContentType = "image/" + format,
                Name = Path.ChangeExtension(sourceReference.Name, "." + format)
            };

            return ImageConverter.ConvertContent(sourcePoster, thumbnailFormat, null, false);
        }

        /// <summary>
        /// Media not yet stored is judged only by whether Vidispine storage accepts its content
        /// type, regardless of target format; stored media needs an engine that can read it and a
        /// supported target format.
        /// </summary>
        public override bool CanConvert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat)
        {
            if (!sourceReference.MediaStorageTypeId.HasValue)
            {
                return VidispineMediaStorage.CanStoreMediaBasedOnContentType(sourceReference.ContentType);
            }

            var converterEngine = VidispineConverterEngineCache.GetConverterEngine(sourceReference.MediaStorageTypeId.Value, ServiceFactory);
            if (converterEngine == null || !converterEngine.CanReadContent(sourceReference))
            {
                return false;
            }

            return CanConvertToFormat(converterEngine, targetFormat);
        }

        /// <summary>
        /// OriginalFormat, or an empty instance of exactly MediaFormatBase, needs no transformation
        /// and passes.
        /// </summary>
        private bool CanConvertToFormat(VidispineConverterEngine engine, MediaFormatBase format)
        {
            switch (format)
            {
                case OriginalFormat _:
                case MediaFormatBase _ when format.GetType() == typeof(MediaFormatBase) && format.IsEmpty:
                {
                    return true;
                }
            }

            if (!(format is TransformableFormat transformableFormat))
            {
                return false;
            }

            // Thumbnails are decided by ImageConverter's own check.
            if (transformableFormat is ThumbnailFormat thumbnailFormat)
            {
                return ImageConverter.CanConvert(thumbnailFormat);
            }

            // A requested output content type must be writable by the engine; with none requested
            // only effects are checked. All returns true for an empty effect list, so an
            // effect-free web format passes.
            if (transformableFormat is WebMediaFormat webMediaFormat)
            {
                var contentType = CalculateVideoContentType(webMediaFormat);
                if (!string.IsNullOrEmpty(contentType) 
                    && !engine.CanWriteContent(contentType))
                {
                    return false;
                }

                return webMediaFormat.Effects.All(IsEffectSupportedForVideo);
            }

            return false;
        }

        /// <summary>
        /// Only trim, output-format change and resize are supported; one other effect rejects the
        /// whole format.
        /// </summary>
        private bool IsEffectSupportedForVideo(Effect effect)
        {
            switch (effect)
            {
                case TrimEffect _:
                case ChangeOutputFormatEffect _:
                case ResizeEffect _:
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The last ChangeOutputFormatEffect wins: "video/webm" then "video/mp4" gives "video/mp4".
        /// A null format, no such effect or an empty content type gives null.
        /// </summary>
        private static string CalculateVideoContentType(TransformableFormat videoFormat)
        {
            var changeOutputTypeEffect = videoFormat?.Effects.OfType<ChangeOutputFormatEffect>().LastOrDefault();
            if (string.IsNullOrEmpty(changeOutputTypeEffect?.ContentType))
            {
                return null;
            }

            return changeOutputTypeEffect.ContentType;
        }

        /// <summary>
        /// Only WebMediaFormat values are applied, through ImageConverter; other formats leave the
        /// media unchanged.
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
