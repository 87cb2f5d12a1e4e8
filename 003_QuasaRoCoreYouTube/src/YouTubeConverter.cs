/*
 * Converts media stored on YouTube into other formats without downloading the video. CanConvert
 * checks that the reference's storage type resolves to a YouTubeMediaStorage and that the target
 * format is one this converter handles. For image and thumbnail formats, Convert fetches YouTube's
 * preview JPEG for the video id and runs it through a JPEG converter. For every other format it
 * returns a YouTubeContent for the same video. If the preview download fails, a placeholder image
 * built from an embedded thumbnail is attached to a TemporaryConversionException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Net;

using QuasaRo.Common.Data;
using QuasaRo.Common.Html;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Conversion;
using ImageConverter = QuasaRo.Core.Conversion.ImageConverter;

namespace QuasaRo.Core.YouTube
{
    public class YouTubeConverter : MediaConverterBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(YouTubeConverter));
        /// <summary>
        /// One shared JPEG converter serves the thumbnail capability check, the preview conversion
        /// and ApplyFormatOnMedia.
        /// </summary>
        private static readonly ImageConverter ImageConverter = new JpegConverter(100L);
        /// <summary>
        /// YouTubeMediaInformationGenerator reports these sizes as the dimensions of thumbnails and
        /// videos.
        /// </summary>
        public static readonly Size ThumbnailOriginalSize = new Size(480, 360);
        public static readonly Size VideoOriginalSize = new Size(640, 390);

        private static byte[] _temporaryContent;

        private static byte[] TemporaryContent
        {
            // The embedded placeholder image is read on first use and then kept in the static
            // field.
            get { return _temporaryContent ?? (_temporaryContent = ResourceUtil.GetEmbeddedBinaryData(typeof(YouTubeConverter), "youtube.thumbnail.jpg")); }
        }

        private IMediaStorageService MediaStorageService
        {
            get { return ServiceFactory.GetService<IMediaStorageService>(); }
        }

        public override bool CanConvert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat)
        {
            // A missing storage type id becomes 0, and the method returns false before any storage
            // lookup.
            int storageTypeId = sourceReference.MediaStorageTypeId.GetValueOrDefault();
            if (storageTypeId == 0)
            {
                return false;
            }

            if (!(MediaStorageService.GetMediaStorage(storageTypeId) is Storage.YouTubeMediaStorage))
            {
                return false;
            }

            if (!CanConvertToFormat(targetFormat))
            {
                return false;
            }

            return true;
        }

        private bool CanConvertToFormat(MediaFormatBase format)
        {
            // Original formats, and an empty format whose exact type is MediaFormatBase (not a
            // subclass), are accepted as they are.
            if (format is OriginalFormat || (format.GetType() == typeof(MediaFormatBase) && format.IsEmpty))
            {
                return true;
            }

            var transformableFormat = format as TransformableFormat;
            if (transformableFormat == null)
            {
                return false;
            }

            if (transformableFormat is ThumbnailFormat)
            {
                // Thumbnails are accepted whenever the JPEG converter can apply their
                // transformation.
                return ImageConverter.CanConvert(transformableFormat);
            }
            // Video and web media formats pass only if every effect is supported; an empty effect
            // list passes, because All returns true when there are no elements.
            return (format is VideoFormat || format is WebMediaFormat) && transformableFormat.Effects.All(IsEffectSupportedForVideo);
        }

        /// <summary>
        /// Only a resize effect with ResizeMode.None is supported, since the YouTube video itself
        /// is never transformed; any other effect, including other resize modes, fails.
        /// </summary>
        private bool IsEffectSupportedForVideo(QuasaRo.Common.Data.Effects.Effect effect)
        {
            var resizeEffect = effect as QuasaRo.Common.Data.Effects.ResizeEffect;
            if (resizeEffect != null)
            {
                if (resizeEffect.ResizeMode == ResizeMode.None)
                {
                    return true;
                }
            }
            return false;
        }

        public override MediaContent Convert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat, AreaOfInterest areaOfInterest, ExportMetadataInfo exportMetadataInfo)
        {
            // Unsupported sources or formats give null rather than an exception.
            if (!CanConvert(sourceReference, targetFormat))
            {
                return null;
            }

            var transformableFormat = targetFormat as TransformableFormat;
            // Image and thumbnail targets take the preview image path; everything else that passed
            // CanConvert, including original and empty formats, becomes a YouTubeContent.
            if (transformableFormat is ImageFormat || transformableFormat is ThumbnailFormat)
            {
                return PerformImageConversion(sourceReference, transformableFormat);
            }

            return PerformWebMediaConversion(sourceReference);
        }

        private MediaContent PerformWebMediaConversion(DbMediaContentReference sourceReference)
        {
            return new YouTubeContent(sourceReference);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static MediaContent PerformImageConversion(DbMediaContentReference sourceReference, TransformableFormat format)
        {
            try
            {
                using (var webClient = new WebClient())
                {
                    // The preview URL is the configured or default base, followed by the video id
                    // and "/0.jpg".
                    byte[] image = webClient.DownloadData((QuasaRo.Core.Configuration.CoreConfigurationSection.Instance.AppSettings["YouTubeMediaStorage_PreviewImageUrl"] ?? "http://img.youtube.com/vi/") + sourceReference.MediaStorageValue + "/0.jpg");
                    image = ImageConverter.ConvertImage(format, image);
                    return new BinaryHttpMediaContent
                    {
                        ContentSource = new BufferedMediaContentSource(image),
                        ContentType = "image/jpeg",
                        Name = sourceReference.Name + ".jpg"
                    };
                }
            }
            catch (WebException e)
            {
                Log.Error("Error converting source " + sourceReference.MediaStorageValue, e);
                // Only WebException is caught here; ConversionUtil shapes the placeholder to the
                // requested format, and the exception carries it to the caller.
                throw new TemporaryConversionException() { TemporaryContent = ConversionUtil.GenerateTemporaryContent(format, sourceReference.Name, TemporaryContent) };
            }
        }

        public override string CalculateContentType(DbMediaContentReference originalContentReference, MediaFormatBase format)
        {
            // Image targets report JPEG because the preview is re-encoded as JPEG; any other
            // format reports the YouTube video type.
            if (format is ImageFormat || format is ThumbnailFormat)
            {
                return "image/jpeg";
            }
            return YouTubeContent.YouTubeContentType;
        }

        public override void ApplyFormatOnMedia(IMediaFormat format, Media media)
        {
            // Format effects are applied to media information through the JPEG converter, for
            // videos as well as images.
            ImageConverter.ApplyFormatOnMedia(format, media);
        }
    }
}
