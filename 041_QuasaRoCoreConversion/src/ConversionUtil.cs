/*
 * Builds in-memory HTTP media content objects from raw bytes and assembles the ordered list of
 * image effects a transformable target format needs. GenerateTemporaryContent and
 * GeneratNonConvertibleContent each wrap converted or untouched bytes in a BinaryHttpMediaContent
 * with a fresh random ETag and the current local time. GetEffects chains crop and resize effects
 * computed by ResizeUtil, then a compression effect, and appends the format's own effects last.
 * Nothing is kept between calls; each method works only on its arguments.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Core.Common.Data;
using System;
using System.Drawing;

namespace QuasaRo.Core.Conversion
{
    public static class ConversionUtil
    {
        /// <summary>
        /// Generate a representation of media content based on image data
        /// </summary>
        public static BinaryHttpMediaContent GenerateTemporaryContent(TransformableFormat format, string name,  byte[] image)
        {
            // Thumbnail formats are re-encoded through a JpegConverter; any other format falls
            // through and the bytes are returned unchanged, labelled as MP4 video.
            if (format is ThumbnailFormat)
            {
                var jpegConverter = new JpegConverter(100);
                image = jpegConverter.ConvertImage(format, image);

                // A new Guid per call means two results for the same input never share an ETag,
                // and the content carries no-cache with a ten-second CacheTimeout.
                var content = new BinaryHttpMediaContent()
                {
                    ContentSource = new BufferedMediaContentSource(image),
                    ContentType = "image/jpeg",
                    Name = name + ".jpeg",
                    ETag = Guid.NewGuid().ToString(),
                    LastModified = DateTime.Now,
                    CacheTimeout = new TimeSpan(0, 0, 10), 
                    CacheControl = "no-cache"
                };

                return content;
            }


            // The input is not converted on this path, so the video/mp4 content type is only
            // accurate when the caller already passes MP4 bytes.
            var mp4Content = new BinaryHttpMediaContent()
            {
                ContentSource = new BufferedMediaContentSource(image),
                ContentType = "video/mp4",
                Name = name + ".mp4",
                ETag = Guid.NewGuid().ToString(),
                LastModified = DateTime.Now,
                CacheTimeout = new TimeSpan(0, 0, 10), 
                CacheControl = "no-cache"
            };
            return mp4Content;
        }

        public static BinaryHttpMediaContent GeneratNonConvertibleContent(TransformableFormat format, string name, byte[] image)
        {
            // The output is always PNG, whatever output type the format itself asks for; unlike
            // the temporary content it gets a one-minute CacheTimeout and no CacheControl value.
            var converter = new ImageConverter(MediaFormatOutputTypes.Png);
            var convertedImage = converter.ConvertImage(format, image);

            var content = new BinaryHttpMediaContent()
            {
                ContentSource = new BufferedMediaContentSource(convertedImage),
                ContentType = "image/png",
                Name = name + ".png",
                ETag = Guid.NewGuid().ToString(),
                LastModified = DateTime.Now,
                CacheTimeout = new TimeSpan(0, 1, 0),
            };
            return content;
        }

        /// <summary>
        /// Returns a collection of effects based upon a format
        /// </summary>
        public static System.Collections.Generic.IList<Effect> GetEffects(MediaFormatBase targetFormat, Size orgSize, AreaOfInterest areaOfInterest)
        {
            // Formats that are not transformable get null rather than an empty list, so callers
            // can tell "no effects possible" from "nothing to do".
            if (!(targetFormat is TransformableFormat format))
            {
                return null;
            }

            // Order matters: crop first, then resize measured on the cropped size, then
            // compression quality, then the format's own effects.
            var effects = new System.Collections.Generic.List<Effect>();

            if (targetFormat is WebMediaFormat webMediaFormat &&
                (webMediaFormat.Width.HasValue || webMediaFormat.Height.HasValue))
            {
                // Calculate crop
                var cropRectangle = ResizeUtil.GetCropRectangle(webMediaFormat, orgSize.Width, orgSize.Height, areaOfInterest);

                if (!cropRectangle.IsEmpty)
                {
                    effects.Add(new CropEffect(cropRectangle.XOffset, cropRectangle.YOffset, cropRectangle.Width, cropRectangle.Height));
                    // Replacing orgSize makes the resize step work from the cropped dimensions; a
                    // 4000x3000 source cropped to 3000x3000 is then sized from 3000x3000, not from
                    // the original.
                    orgSize = cropRectangle.ToRectangle().Size;
                }

                var newSize = ResizeUtil.GetImageSize(orgSize.Width, orgSize.Height, webMediaFormat);
                // A ResizeEffect is added only when the size really changes; if GetImageSize
                // returns the same width and height, no resize effect is emitted.
                if (newSize.Width != orgSize.Width || newSize.Height != orgSize.Height)
                {
                    effects.Add(new ResizeEffect(newSize.Width, newSize.Height, ResizeMode.None));
                }
            }

            if (targetFormat is ImageFormat imageFormat)
            {
                if (imageFormat.CompressionQuality.HasValue)
                {
                    effects.Add(new CompressionQualityEffect(imageFormat.CompressionQuality.Value));
                }
            }

            // add effects from the original format
            if (format.Effects != null && format.Effects.Count > 0)
            {
                effects.AddRange(format.Effects);
            }
            // A transformable format that needs nothing gets an empty list, not null.
            return effects;
        }
    }
}
