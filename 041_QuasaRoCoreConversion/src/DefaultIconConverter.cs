/*
 * Produces an icon image for a media item by loading an embedded PNG resource named after the
 * source file's extension and converting it to the requested output type. CanConvert gates on
 * ImageConverter support, Convert loads and converts the resource, and CalculateMediaName builds
 * the output name from the source name plus an extension derived from the format's output type.
 * Convert returns null whenever the format, the extension or the matching resource is unavailable.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Common.Lib.Xml;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Data;
using System.Drawing;
using System.IO;
using QuasaRo.Core.Util;

namespace QuasaRo.Core.Conversion
{
    public class DefaultIconConverter : MediaConverterBase
    {
        public readonly Size IconOriginalSize = new Size(256, 256);

        public override bool CanConvert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat)
        {
            // Any transformable format ImageConverter accepts qualifies; the source reference
            // itself is not inspected here.
            return targetFormat is TransformableFormat t && ImageConverter.CanConvert(t);
        }

        public override MediaContent Convert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat, AreaOfInterest areaOfInterest, ExportMetadataInfo exportMetadataInfo)
        {
            if (!CanConvert(sourceReference, targetFormat))
            {
                return null;
            }

            // Extract the media extension
            var extension = Path.GetExtension(sourceReference.Name.ToLower());
            // A name without an extension has no icon to look up.
            if (string.IsNullOrEmpty(extension))
            {
                return null;
            }

            // Drops the leading dot, so "Report.PDF" becomes ".pdf" and then "pdf", giving the
            // resource name "Icons.pdf.png".
            extension = extension.Substring(1);

            // Next load the resource
            byte[] fileBytes;
            string contentType = "image/png";

            using (var resourceStream = ResourceUtil.GetManifestResourceStream(typeof(DefaultIconConverter), string.Format("Icons.{0}.png", extension)))
            {
                // No embedded icon exists for this extension, so nothing is returned.
                if (resourceStream == null)
                {
                    return null;
                }

                if (targetFormat is TransformableFormat format)
                {
                    var outputType = format.CalculateOutputType();
                    // Original, Heif and Unknown are mapped to PNG here, and DocPdf is mapped to
                    // Pdf just below, before the ImageConverter is built.
                    if (outputType == MediaFormatOutputTypes.Original || outputType == MediaFormatOutputTypes.Heif ||
                        outputType == MediaFormatOutputTypes.Unknown)
                    {
                        outputType = MediaFormatOutputTypes.Png;
                    }

                    if (outputType == MediaFormatOutputTypes.DocPdf)
                    {
                        outputType = MediaFormatOutputTypes.Pdf;
                    }

                    var converter = new ImageConverter(outputType);
                    fileBytes = converter.ConvertImage(format, resourceStream, null);
                    // The content type follows the remapped output type, with "image/png" as the
                    // second argument to ContentTypeUtil.
                    contentType = ContentTypeUtil.CalculateContentType(outputType, "image/png");
                }
                else
                {
                    fileBytes = resourceStream.ReadAll();
                }
            }

            // now calculate name
            var name = CalculateMediaName(sourceReference, targetFormat, null);

            var content = new BinaryHttpMediaContent()
            {
                ContentSource = new BufferedMediaContentSource(fileBytes),
                Name = name,
                ContentType = contentType,
            };
            return content;

        }

        public override string CalculateContentType(DbMediaContentReference originalContentReference, MediaFormatBase format)
        {
            // Uses the format's output type as it stands, with no PNG or PDF remapping like the
            // one in Convert.
            return ContentTypeUtil.CalculateContentType(format.CalculateOutputType(), "image/png");
        }

        public override void ApplyFormatOnMedia(IMediaFormat format, Media media)
        {
            ImageConverter.ApplyFormatOnMedia(format, media);
        }

        public override string CalculateMediaName(DbMediaContentReference originalContentReference, MediaFormatBase format, string contentType)
        {

            // Keeps the source name without its extension and appends the extension MediaNameUtil
            // picks for the output type, with ".png" as its first argument.
            var newNameCore = MediaNameUtil.GetMediaNameWithoutExtension(originalContentReference.Name);
            var outputType = format.CalculateOutputType();
            var newExtension = MediaNameUtil.GetExtension(".png", outputType);
            return newNameCore + newExtension;
        }
    }
}
