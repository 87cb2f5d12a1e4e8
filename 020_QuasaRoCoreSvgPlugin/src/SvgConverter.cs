/*
 * Serves SVG originals as SVG for the formats it accepts, adding a viewBox to the root element for
 * thumbnail and web formats. Convert fetches the original as a local stream and passes it to
 * EnsureSvgViewbox. That method returns the content untouched when a non-blank viewBox exists;
 * otherwise it writes "0 0 width height" from the media's stored size and returns new UTF-8
 * buffered content. Any failure there is logged and the unmodified original is returned. The
 * output type is image/svg+xml and the name is the original's.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Conversion;
using IMediaContentService = QuasaRo.Core.Common.Services.IMediaContentService;

namespace QuasaRo.Core.SvgPlugin
{
    public class SvgConverter : MediaConverterBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SvgConverter));

        public override string CalculateContentType(DbMediaContentReference originalContentReference, MediaFormatBase format)
        {
            return "image/svg+xml";
        }

        public override string CalculateMediaName(DbMediaContentReference originalContentReference, MediaFormatBase format, string contentType)
        {
            return originalContentReference.Name;
        }

        public override MediaContent Convert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat, AreaOfInterest areaOfInterest, ExportMetadataInfo exportMetadataInfo)
        {
            var originalContent = ServiceFactory.GetService<IMediaContentService>().GetMediaContent(sourceReference, MediaContentRequestParameters.LocalStream) as BinaryHttpMediaContent;
            // Only thumbnail and web formats get viewBox handling; any other format receives the
            // fetched original object.
            if (targetFormat is ThumbnailFormat || targetFormat is WebMediaFormat)
            {
                try
                {
                    return EnsureSvgViewbox(sourceReference, originalContent);
                }
                catch (Exception e)
                {
                    Log.Warn($"Failed to ensure viewbox for SVG when converting media ID {sourceReference.Media?.Id}", e);
                }
            }
            return originalContent;
        }

        public override bool CanConvert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat)
        {
            var changeFormatEff = targetFormat.GetEffect<ChangeOutputFormatEffect>();
            // SVG sources are accepted unless the format requests WebP output; a format without
            // ChangeOutputFormatEffect passes, because the null-conditional yields null, which
            // differs from "image/webp".
            return sourceReference.ContentType == "image/svg+xml" && changeFormatEff?.ContentType != "image/webp";
        }

        public override void ApplyFormatOnMedia(IMediaFormat format, Media media)
        {
            // SvgMediaInformationGenerator calls this after it copies the original's size onto the
            // converted Image.
            ImageConverter.ApplyFormatOnMedia(format, media);
        }

        public BinaryHttpMediaContent EnsureSvgViewbox(DbMediaContentReference sourceReference, BinaryHttpMediaContent binaryHttpMediaContent)
        {
            if (binaryHttpMediaContent == null)
            {
                throw new ApplicationException(
                    $"Unable to get original content as BinaryHttpMediaContent, Media Id: {sourceReference.Media.Id}");
            }

            // Read XML 
            var svgStream = binaryHttpMediaContent.ContentSource.GetStream();
            // The whole document is loaded into memory; a parse failure throws out of this method
            // and is caught in Convert.
            var svgDoc = XDocument.Load(svgStream);
            if (svgDoc.Root == null)
                throw new ApplicationException("Svg document is incorrect. Does not contain a root xml element");

            // Update viewbox if it does not exist
            var viewBoxAttr = svgDoc.Root.Attributes().FirstOrDefault(a => string.Compare(a.Name.ToString(), "viewbox", StringComparison.CurrentCultureIgnoreCase) == 0);
            if (!string.IsNullOrWhiteSpace(viewBoxAttr?.Value))
                return binaryHttpMediaContent; // It already contains a viewbox attribute as we should, do nothing!

            // The size comes from the stored Media object, not from the SVG text, so media without
            // ISizeInformation cannot be given a viewBox.
            if (sourceReference.Media is not ISizeInformation sizeInformation)
            {
                throw new ApplicationException(
                    "Cannot calculate original size from information that is not a ISizeInformation. OriginalInformation:" +
                    (sourceReference.Media == null ? "<null>" : sourceReference.Media.GetType().FullName));
            }

            // We need to modify svg file to include the viewbox attribute
            if (viewBoxAttr != null) // Update existing attribute
            {
                // A present but blank viewBox is overwritten; for example, a 300×150 media gets "0
                // 0 300 150".
                viewBoxAttr.Value = $"0 0 {sizeInformation.Width} {sizeInformation.Height}";
            }
            else // Add new attribute
            {
                // The new attribute has no namespace and uses the SVG spelling "viewBox".
                svgDoc.Root.Add(new XAttribute(XName.Get("viewBox"), $"0 0 {sizeInformation.Width} {sizeInformation.Height}"));
            }

            // Create a modified BinaryHTTPMediaContent with modified SVG file content
            var svgContent = new BinaryHttpMediaContent();
            // The content type is taken from the Media record, not from the original content
            // object.
            svgContent.ContentType = sourceReference.Media.ContentType;
            // XDocument.ToString omits the XML declaration, so the output starts at the root
            // element, encoded as UTF-8 without a byte order mark.
            svgContent.ContentSource = new BufferedMediaContentSource(Encoding.UTF8.GetBytes(svgDoc.ToString()));
            // The original is replaced, so the stream it was read from is closed; where the
            // original itself is handed back, its stream stays open for the caller.
            svgStream.Dispose();
            return svgContent;

        }
    }
}
