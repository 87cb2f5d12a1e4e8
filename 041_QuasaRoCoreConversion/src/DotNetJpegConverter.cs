/*
 * Converts JPEG source media to a transformable target format by loading the stored content as a
 * local stream and handing it to ImageConverter.ConvertContent, timing the work with a telemetry
 * measure. CanConvert limits it to image content types whose subtype is jpg or jpeg and to formats
 * ImageConverter supports.
 */
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Telemetry;

namespace QuasaRo.Core.Conversion
{
    public class DotNetJpegConverter : MediaConverterBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DotNetJpegConverter));

        public override string CalculateContentType(DbMediaContentReference originalContentReference, MediaFormatBase format)
        {
            // The original reference's content type is passed as the second argument.
            return ContentTypeUtil.CalculateContentType(format.CalculateOutputType(), originalContentReference.ContentType);
        }

        public override MediaContent Convert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat, AreaOfInterest areaOfInterest, ExportMetadataInfo exportMetadataInfo)
        {
            using (var trackMeasure = Track.StartMeasureEvent("Convert", null, null))
            {
                // The media name is attached to the measure so the timing can be matched to a
                // file.
                trackMeasure.Properties.Add("mediaName", sourceReference.Name);
                var t = targetFormat as TransformableFormat;
                // Convert does not re-run CanConvert; it only rejects formats that are not
                // transformable.
                if (t == null)
                {
                    return null;
                }

                // The loaded content is disposed when this block ends, so its stream is only
                // usable during the ConvertContent call.
                using (var content = this.ServiceFactory.GetService<IMediaContentService>().GetMediaContent(sourceReference, MediaContentRequestParameters.LocalStream) as BinaryHttpMediaContent)
                {
                    if (content == null)
                    {
                        // Because of the as cast, content that is not a BinaryHttpMediaContent
                        // also arrives here as null.
                        Log.Debug("Content is null, perhaps content is not readable");
                        return null;
                    }

                    trackMeasure.AddElapsedMetric("Content loaded");
                    return ImageConverter.ConvertContent(content, t, areaOfInterest, false);
                }
            }
        }

        public override bool CanConvert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat)
        {
            if (!IsContentJpeg(sourceReference))
            {
                return false;
            }

            if (!(targetFormat is TransformableFormat t))
            {
                return false;
            }

            return ImageConverter.CanConvert(t);
        }

        private bool IsContentJpeg(MediaContentBase sourceReference)
        {
            if (!ContentTypeUtil.IsImage(sourceReference.ContentType))
            {
                return false;
            }
            // The subtype is lowercased, so "image/JPEG" yields "jpeg" and matches.
            var sType = ContentTypeUtil.GetSubType(sourceReference.ContentType).ToLower();
            return (sType == "jpg" || sType == "jpeg");
        }

        public override void ApplyFormatOnMedia(IMediaFormat format, Media media)
        {
            ImageConverter.ApplyFormatOnMedia(format, media);
        }
    }
}
