/*
 * Converts still images to WebP or other web formats, and embeds XMP metadata when it is asked to
 * export it. CanConvert decides which requests this converter accepts. Convert loads the source
 * content through the media content service and hands it to ConvertContent. ConvertContent settles
 * the final output type, converts pixels through ImageConverter, and optionally writes XMP into
 * the result. It then wraps the bytes as new media content with a matching name and content type.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Telemetry;
using QuasaRo.Core.Util;
using Leadtools;
using Valnomex.Google.LibWebP;

namespace QuasaRo.Core.Conversion
{
    public class WebPConverter : MediaConverterBase
    {
        /// <summary>
        /// Derives the response content type from the format's output type and the original content
        /// type; an Unknown output type is rejected with an exception.
        /// </summary>
        public override string CalculateContentType(DbMediaContentReference originalContentReference, MediaFormatBase format)
        {
            if (originalContentReference == null)
            {
                throw new ArgumentNullException(nameof(originalContentReference));
            }
            if (format == null)
            {
                throw new ArgumentNullException(nameof(format));
            }

            var outputType = format.CalculateOutputType();
            if (outputType == MediaFormatOutputTypes.Unknown)
            {
                throw MediaFormatExtensions.CreateNotSupportedOutputTypeException(format);
            }

            return QuasaRo.Common.Lib.Web.ContentTypeUtil.CalculateContentType(outputType, originalContentReference.ContentType);
        }

        // Log
        private static readonly ILog Log = LogManager.GetLogger(typeof(WebPConverter));
        
        // Constants
        private static readonly string[] SupportedSourceContentTypes = { "image/jpeg", "image/jpg", "image/png", "image/tiff", "image/webp" };

        /// <summary>
        /// Returns null instead of throwing when the target format is not transformable or the
        /// content cannot be loaded as binary HTTP content.
        /// </summary>
        public override MediaContent Convert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat, AreaOfInterest areaOfInterest, ExportMetadataInfo exportMetadataInfo)
        {
            // The measure event wraps loading and conversion, so its timing includes both.
            using (var trackMeasureEvent = Track.StartMeasureEvent())
            {
                trackMeasureEvent.Properties.Add("mediaName", sourceReference.Name);

                var convertTargetFormat = targetFormat as TransformableFormat;
                if (convertTargetFormat == null)
                {
                    return null;
                }

                // The loaded content is disposed when this block ends, after ConvertContent has
                // produced its own byte buffer.
                using (var content = ServiceFactory.GetService<IMediaContentService>().GetMediaContent(sourceReference, MediaContentRequestParameters.LocalStream) as BinaryHttpMediaContent)
                {
                    if (content == null)
                    {
                        Log.Debug("Content is null, perhaps content is not readable");
                        return null;
                    }

                    trackMeasureEvent.AddElapsedMetric("Content loaded");

                    return ConvertContent(content, convertTargetFormat, areaOfInterest, exportMetadataInfo);
                }
            }
        }

        public override bool CanConvert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat)
        {
            var outputType = targetFormat.CalculateOutputType();

            // Both the source type and the target output type must be supported before the
            // narrower rule below is checked.
            bool result = CanReadContent(sourceReference) && CanWriteContent(targetFormat);

            if (result)
            {
                // Beyond basic support, this converter only takes WebP sources or requests for
                // WebP or Gif output, leaving other combinations to other converters.
                result = (sourceReference.ContentType == "image/webp") ||
                         outputType == MediaFormatOutputTypes.WebP ||
                         outputType == MediaFormatOutputTypes.Gif;
            }

            return result;
        }

        /// <summary>
        /// WebSafe and Gif are accepted here even though ConvertContent remaps them to other output
        /// types.
        /// </summary>
        private static bool CanWriteContent(MediaFormatBase targetFormat)
        {
            var outputType = targetFormat.CalculateOutputType();
            return (outputType == MediaFormatOutputTypes.WebSafe ||
                    outputType == MediaFormatOutputTypes.Gif ||
                    outputType == MediaFormatOutputTypes.Jpeg ||
                    outputType == MediaFormatOutputTypes.Png ||
                    outputType == MediaFormatOutputTypes.Tiff ||
                    outputType == MediaFormatOutputTypes.WebPAnimated ||
                    outputType == MediaFormatOutputTypes.WebP
                );
        }

        private static bool CanReadContent(MediaContentBase sourceReference)
        {
            // The content type is lowercased before matching, so "IMAGE/PNG" is accepted.
            return (SupportedSourceContentTypes.Contains(sourceReference.ContentType.ToLower()));
        }

        public override void ApplyFormatOnMedia(IMediaFormat format, Media media)
        {
            ImageConverter.ApplyFormatOnMedia(format, media);
        }

        /// <summary>
        /// Also callable directly with already loaded content; it returns null for unsupported
        /// source types.
        /// </summary>
        public static MediaContent ConvertContent(BinaryHttpMediaContent content, TransformableFormat format, AreaOfInterest areaOfInterest, ExportMetadataInfo exportMetadataInfo)
        {
            // Here the content type is matched as given, without the lowercasing that
            // CanReadContent applies.
            if (!SupportedSourceContentTypes.Contains(content.ContentType))
                return null;

            var outputType = format.CalculateOutputType();
            if (outputType == MediaFormatOutputTypes.Unknown)
            {
                throw MediaFormatExtensions.CreateNotSupportedOutputTypeException(format);
            }

            // WebSafe means WebP by default; if the source is already web safe and maps to an
            // output type, that type is kept, so a web-safe JPEG source stays JPEG.
            if (outputType == MediaFormatOutputTypes.WebSafe)
            {
                outputType = MediaFormatOutputTypes.WebP;

                if (ContentTypeUtil.IsWebSafe(content.ContentType))
                {
                    MediaFormatOutputTypes? fromType = content.ContentType.GetOutputType();
                    if (fromType != null)
                    {
                        outputType = (MediaFormatOutputTypes)fromType;
                    }
                }
            }

            // Gif can only be supported in output if animated webp, hence switching to lossless webp if gif
            if (outputType == MediaFormatOutputTypes.Gif)
            {
                outputType = MediaFormatOutputTypes.WebP;
            }

            // Computed after the remapping above, so the content type matches what is actually
            // encoded.
            var targetContentType = QuasaRo.Common.Lib.Web.ContentTypeUtil.CalculateContentType(outputType, content.ContentType);

            var converter = new ImageConverter(outputType);
            // Metadata is only read from the input when embedded XMP export is requested.
            var useExif = exportMetadataInfo != null && exportMetadataInfo.ExportType == ExportMetadataTypes.EmbeddedXmp;
            using (var inputData = ImageData.Create(content, useExif))
            {
                // Produces the encoded bytes for the final output type; later steps can only
                // replace this buffer.
                byte[] imageData = converter.ConvertImage(format, inputData.Bitmap, areaOfInterest);

                // Add exif/xmp
                if (inputData.Xmp != null && exportMetadataInfo != null && exportMetadataInfo.ExportType == ExportMetadataTypes.EmbeddedXmp)
                {
                    // outputStream wraps the encoded bytes as input for the non-WebP export path;
                    // exportedStream receives that path's result.
                    using (var outputStream = new MemoryStream(imageData))
                    using (var exportedStream = new MemoryStream())
                    {
                        // Export metadata
                        inputData.Xmp.AppendXmpData(exportMetadataInfo);

                        // WebP output gets its XMP through the WebP container's chunk handling;
                        // other formats go through LeadtoolsConverter.
                        if (targetContentType == "image/webp")
                        {
                            using (var webpContent = new WebPContent(imageData))
                            {
                                // An existing XMP chunk is reused and overwritten, so the output
                                // never gains a second one.
                                var chunk = webpContent.GetChunk("XMP") ?? new WebPChunk("XMP");

                                chunk.SetData(inputData.Xmp.ToBytes());

                                webpContent.SetChunk(chunk);

                                imageData = webpContent.ToArray();
                            }
                        }
                        else
                        {
                            LeadtoolsConverter.ExportUserMetadata(outputStream, inputData.Xmp, exportedStream, exportMetadataInfo);
                            // The exported stream replaces the encoded bytes, so the result
                            // carries the metadata.
                            imageData = exportedStream.ReadAll();
                        }
                    }
                }

                // The result is backed by the final byte buffer, independent of the source content
                // disposed by Convert.
                var result = new BinaryHttpMediaContent
                {
                    ContentSource = new BufferedMediaContentSource(imageData)
                };
                // Keeps the source base name and asks MediaNameUtil for the extension that suits
                // the final output type, so a Gif request renamed to WebP gets the WebP extension.
                result.Name = string.Concat(Path.GetFileNameWithoutExtension(content.Name), MediaNameUtil.GetExtension(Path.GetExtension(content.Name), outputType));
                result.ContentType = targetContentType;
                return result;
            }
        }
    }
}
