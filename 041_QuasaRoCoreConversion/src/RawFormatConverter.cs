/*
 * Converts raw camera files of the content types in SupportedSourceContentTypes into the requested
 * image format. It does this by decoding the JPEG preview stored inside the raw file, not the
 * sensor data. Convert loads the source through the media content service and passes it to
 * ConvertContent. On a ConverterException, Convert retries the whole conversion with
 * LeadtoolsConverter. ConvertContent uses RawFormatUtil to find the embedded JPEG, copies the raw
 * file's EXIF orientation onto the decoded bitmap, and leaves resizing and encoding to
 * ImageConverter.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Telemetry;
using QuasaRo.Core.Util;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using System;
using System.Drawing;
using System.IO;
using System.Linq;

namespace QuasaRo.Core.Conversion
{
    public class RawFormatConverter : MediaConverterBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RawFormatConverter));

        /// <summary>
        /// These are matched against lowercased content types, so CanConvert and ConvertContent
        /// accept any letter case, e.g. "IMAGE/X-NIKON-NEF".
        /// </summary>
        private static readonly string[] SupportedSourceContentTypes = { "image/x-canon-cr", "image/x-canon-cr2", "image/x-nikon-nef" };

        /// <summary>
        /// Derives the type from the format's output type and the source content type, the same way
        /// ConvertContent labels its result, so callers know the type before converting.
        /// </summary>
        public override string CalculateContentType(DbMediaContentReference originalContentReference,
            MediaFormatBase format)
        {
            var outputType = format.CalculateOutputType();
            return ContentTypeUtil.CalculateContentType(outputType, originalContentReference.ContentType);
        }

        public override MediaContent Convert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat,
            AreaOfInterest areaOfInterest = null, ExportMetadataInfo exportMetadataInfo = null)
        {
            // The measure event wraps loading and conversion, including any fallback, so its
            // elapsed metrics cover the whole call.
            using (var trackMeasureMeta = Track.StartMeasureEvent("Convert"))
            {
                trackMeasureMeta.Properties.Add("mediaName", sourceReference.Name);
                // Only TransformableFormat targets are handled; any other format yields null
                // rather than an exception, in line with CanWriteContent.
                var format = targetFormat as TransformableFormat;
                if (format == null)
                    return null;
                // If the service returns anything but a BinaryHttpMediaContent, the as-cast yields
                // null and the method returns null. The content is disposed when this block ends,
                // after ConvertContent has built its result on a separate byte array.
                using (var content = ServiceFactory.GetService<IMediaContentService>().GetMediaContent(sourceReference,
                    MediaContentRequestParameters.LocalStream) as BinaryHttpMediaContent)
                {
                    if (content == null)
                    {
                        Log.Debug("Content is null, perhaps content is not readable");
                        return null;
                    }
                    trackMeasureMeta.AddElapsedMetric("Content loaded");
                    try
                    {
                        return ConvertContent(content, format, areaOfInterest, exportMetadataInfo);
                    }
                    catch (ConverterException ex)
                    {
                        // Only a ConverterException triggers the fallback, such as when no
                        // embedded JPEG can be extracted; other exceptions reach the caller. The
                        // fallback loads the source again from sourceReference.
                        Log.Warn("Conversion failed! Trying with LeadtoolsConverter instead...", ex);
                        return new LeadtoolsConverter().Convert(sourceReference, targetFormat, areaOfInterest, exportMetadataInfo);
                    }
                }
            }
        }

        public override bool CanConvert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat)
        {
            return CanReadContent(sourceReference) && CanWriteContent(targetFormat);
        }

        private bool CanWriteContent(MediaFormatBase targetFormat)
        {
            var transformableFormat = targetFormat as TransformableFormat;

            if (transformableFormat == null)
            {
                return false;
            }

            return ImageConverter.CanConvert(transformableFormat);
        }


        private bool CanReadContent(DbMediaContentReference sourceReference)
        {
            // Case-insensitive through ToLower, unlike RawFormatUtil.IsRawFormat, which compares
            // the type as stored.
            return SupportedSourceContentTypes.Contains(sourceReference.ContentType.ToLower());
        }       

        /// <summary>
        /// This method is static and public, so it can run on content that is already loaded; it
        /// repeats the content-type check because it does not go through CanConvert. It returns
        /// null for an unsupported source type, throws for an Unknown output type, and throws
        /// ConverterException when no embedded JPEG is found.
        /// </summary>
        public static MediaContent ConvertContent(BinaryHttpMediaContent content, TransformableFormat format, AreaOfInterest areaOfInterest,
            ExportMetadataInfo exportMetadataInfo)
        {
            if (!SupportedSourceContentTypes.Contains(content.ContentType.ToLower()))
                return null;
            var outputType = format.CalculateOutputType();
            if (outputType == MediaFormatOutputTypes.Unknown)
                throw format.CreateNotSupportedOutputTypeException();
            var contentType = ContentTypeUtil.CalculateContentType(outputType, content.ContentType);
            var imageConverter = new ImageConverter(outputType);

            using (var contentStream = content.ContentSource.GetStream())
            {                
                byte[] imageData = null;
                if (!RawFormatUtil.TryExtractEmbeddedJpegStream(content, out var embeddedJpegStream))
                    throw new ConverterException("Couldn't extract an embedded JPEG stream from '" + content.ContentSource.Name + "'.");
                // The bitmap comes from the embedded JPEG only, so the output starts from the
                // preview's pixel size, not the sensor data's.
                using (var bmp = new Bitmap(embeddedJpegStream))
                {
                // Rewinds so the metadata reader parses the raw file from its header; orientation
                // is read from the raw file's IFD0, not from the embedded JPEG.
                contentStream.Position = 0;
                var exifjpg = MetadataExtractor.ImageMetadataReader.ReadMetadata(contentStream).OfType<ExifIfd0Directory>().First();
                // The orientation and software tags are written only when IFD0 has an orientation
                // tag; otherwise the bitmap keeps the tags the embedded JPEG had.
                if (exifjpg.ContainsTag(ExifDirectoryBase.TagOrientation))
                {
                    var jpgOrientation = exifjpg.GetUInt16(ExifDirectoryBase.TagOrientation);                        
                    ExifUtil.SetOrAddExifTag(bmp, ExifDirectoryBase.TagOrientation, ExifDataTypes.UShort,
                        jpgOrientation);

                    ExifUtil.SetOrAddExifTag(bmp, ExifDirectoryBase.TagSoftware, ExifDataTypes.Ascii,
                        "QuasaRo v5.20.74");

                    ExifUtil.GetExifTagStrings(bmp).ForEach(s => Log.Info(s));
                }
                // This runs inside the using block because the bitmap is disposed on leaving it.
                imageData = imageConverter.ConvertImage(format, bmp, areaOfInterest);
                }

                // The name keeps the source base name and takes an extension chosen by the output
                // type, e.g. a source named "IMG_1.CR2" keeps "IMG_1".
                var result = new BinaryHttpMediaContent
                {
                    Name = Path.GetFileNameWithoutExtension(content.Name) + MediaNameUtil.GetExtension(Path.GetExtension(content.Name), outputType),
                    ContentType = contentType,
                    ContentSource = new BufferedMediaContentSource(imageData)
                };
                return result;
            }            
        }

        public override void ApplyFormatOnMedia(IMediaFormat format, Media media)
        {
            ImageConverter.ApplyFormatOnMedia(format, media);
        }
    }
}
