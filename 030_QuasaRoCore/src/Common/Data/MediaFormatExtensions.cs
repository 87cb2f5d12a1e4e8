/*
 * Determines what kind of output a media format produces. The format's own MediaFormatOutputType
 * is used unless the format is a TransformableFormat with a ChangeOutputFormatEffect. In that
 * case, the content type of the last such effect is mapped through GetOutputType. Special output
 * types are recognised by content type, and a NotSupportedException describing both values can be
 * built for callers to throw.
 */
using System;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;

namespace QuasaRo.Core.Common.Data
{
    public static class MediaFormatExtensions
    {
        public static MediaFormatOutputTypes CalculateOutputType(this MediaFormatBase format)
        {
            var mediaOutputType = format.MediaFormatOutputType;

            var changedOutputFormat = GetChangeOutputFormat(format);
            if (changedOutputFormat == null)
            {
                return mediaOutputType;
            }

            // Example: an effect with "image/PNG" maps to Png, while "image/bmp" has no mapping
            // and gives Unknown rather than the format's own type.
            var outputType = GetOutputType(changedOutputFormat);
            if (outputType == null)
            {
                return MediaFormatOutputTypes.Unknown;
            }
            else
            {
                mediaOutputType = outputType.Value;
            }

            return mediaOutputType;
        }

        public static string GetChangeOutputFormat(this MediaFormatBase format)
        {
            if (!(format is TransformableFormat transformableFormat))
            {
                return null;
            }
            // When several such effects exist, the last one wins.
            var changeOutputFormatEffect = transformableFormat.Effects.OfType<ChangeOutputFormatEffect>()?.LastOrDefault();
            return changeOutputFormatEffect?.ContentType;
        }

        public static MediaFormatOutputTypes? GetOutputType(this string contentType)
        {
            // Matching is case-insensitive through ToLower. A null content type falls through to
            // default and returns null, as does any unlisted value.
            switch (contentType?.ToLower())
            {
                case "image/jpg":
                case "image/jpeg":
                    return MediaFormatOutputTypes.Jpeg;
                case "image/gif":
                    return MediaFormatOutputTypes.Gif;
                case "image/webp":
                    return MediaFormatOutputTypes.WebP;
                case "image/png":
                    return MediaFormatOutputTypes.Png;
                case "image/tif":
                case "image/tiff":
                    return MediaFormatOutputTypes.Tiff;
                case "websafe":
                    return MediaFormatOutputTypes.WebSafe;
                case "websafewebp":
                    return MediaFormatOutputTypes.WebSafeWebP;
                case "original":
                    return MediaFormatOutputTypes.Original;
                case "unknown":
                    return MediaFormatOutputTypes.Unknown;
                default:
                    return null;
            }
        }

        public static bool IsContentTypeASpecialMediaFormatOutputType(this string contentType)
        {
            var outputType = GetOutputType(contentType);
            // The string "unknown" maps to Unknown and counts as special, whereas an unrecognised
            // string such as "image/bmp" maps to null and counts as not special.
            switch (outputType)
            {
                case MediaFormatOutputTypes.WebSafe:
                case MediaFormatOutputTypes.Original:
                case MediaFormatOutputTypes.WebSafeWebP:
                case MediaFormatOutputTypes.Unknown:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the exception rather than throwing it. For a Png format changed to "image/png",
        /// the message reads "OutputType Png and ChangeOutputFormat: image/png is not supported."
        /// </summary>
        public static NotSupportedException CreateNotSupportedOutputTypeException(this MediaFormatBase format)
        {
            var outputType = CalculateOutputType(format);
            var changeOutputFormat = GetChangeOutputFormat(format);
            var msg = string.Format("OutputType {0}", outputType);
            if (changeOutputFormat != null)
            {
                msg += " and ChangeOutputFormat: " + changeOutputFormat;
            }
            msg += " is not supported.";
            return new NotSupportedException(msg);
        }
    }
}
