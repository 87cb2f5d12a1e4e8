/*
 * Derives safe media file names and extensions for output formats, and maps between extensions and
 * content types. GetMediaNameWithoutExtension and the two-argument GetExtension pass text through
 * this class's own MakeRestrictedString, and they fall back to "image" and ".jpg" on empty input.
 */
using System;
using System.Text.RegularExpressions;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Util
{
    public static class MediaNameUtil
    {
        internal const int MaxFilenameLength = 50;
        internal const string DefaultMediaName = "image";
        internal const string DefaultMediaExtension = ".jpg";

        public static string GetMediaNameWithoutExtension(string mediaName)
        {
            if (string.IsNullOrEmpty(mediaName))
                return DefaultMediaName;

            // Strip extension
            mediaName = Regex.Replace(mediaName, @"\.[^\.]*$", "", RegexOptions.Compiled);

            // Do some kind of basic encoding to remove invalid url chars
            mediaName = MakeRestrictedString(mediaName);

            // Ensure that the file name (without the extension) is not too long
            if (mediaName.Length > MaxFilenameLength)
                mediaName = mediaName.Substring(0, MaxFilenameLength);

            // Example: ".jpg" loses everything to the extension strip and becomes empty, so
            // "image" is returned; a name reduced to a lone underscore falls back the same way.
            // Truncation to MaxFilenameLength happens before this check.
            if (string.IsNullOrEmpty(mediaName) || mediaName == "_")
                return DefaultMediaName;

            return mediaName;
        }

        /// <summary>
        /// Maps an original extension, which must start with a dot, to the one for the requested
        /// output format; null or empty counts as ".jpg".
        /// </summary>
        public static string GetExtension(string originalExtension, MediaFormatOutputTypes format)
        {
            if (string.IsNullOrEmpty(originalExtension))
                originalExtension = DefaultMediaExtension;

            if (!originalExtension.StartsWith("."))
                throw new ArgumentException("originalExtension needs to start with . '" + originalExtension + "'");

            var ext = originalExtension.Substring(1);

            switch (format)
            {
                case MediaFormatOutputTypes.Jpeg:
                    return DefaultMediaExtension;
                case MediaFormatOutputTypes.WebP:
                case MediaFormatOutputTypes.WebSafeWebP:
                    return ".webp";
                case MediaFormatOutputTypes.Original:
                    // Original keeps only webp, png and gif, compared case-insensitively and
                    // returned lowercase, and turns anything else into ".jpg", e.g. ".PNG" gives
                    // ".png" and ".tiff" gives ".jpg".
                    switch (ext.ToLower())
                    {
                        case "webp":
                            return ".webp";
                        case "png":
                            return ".png";
                        case "gif":
                            return ".gif";
                        default:
                            return DefaultMediaExtension;
                    }
                // These keep the original extension, restricted but not lowercased, so ".PNG"
                // stays ".PNG".
                case MediaFormatOutputTypes.PngOrJpeg:
                case MediaFormatOutputTypes.Keep:
                    return "." + MakeRestrictedString(ext);
                // Any other format yields its enum name, restricted and lowercased, as the
                // extension.
                default:
                    return "." + MakeRestrictedString(format.ToString()).ToLower();
            }
        }

        /// <summary>
        /// Replaces each character outside the allowed class with "_", then collapses underscore
        /// runs, so "a__b" becomes "a_b".
        /// </summary>
        public static string MakeRestrictedString(string arg)
        {
            if (string.IsNullOrEmpty(arg))
                return arg;

            arg = Regex.Replace(arg, @"[^\w_\s-()]", "_", RegexOptions.Compiled);
            return Regex.Replace(arg, @"_+", "_", RegexOptions.Compiled);
        }

        /// <summary>
        /// Returns the text from the last dot onward, e.g. "a.b.png" gives ".png"; no dot, or a
        /// trailing dot as in "file.", gives null.
        /// </summary>
        public static string GetExtension(string originalFileName)
        {
            if (string.IsNullOrEmpty(originalFileName))
                return null;

            var idx = originalFileName.LastIndexOf(".", StringComparison.Ordinal);
            if (idx < 0 || (idx + 1) >= originalFileName.Length)
                return null;

            return originalFileName.Substring(idx);
        }

        /// <summary>
        /// Blank input gives an empty string rather than null; otherwise a dot is put before the
        /// subtype returned by ContentTypeUtil.GetSubType.
        /// </summary>
        public static string GetExtensionFromContentType(string contentType)
        {
            if (string.IsNullOrWhiteSpace(contentType))
                return string.Empty;

            return $".{QuasaRo.Common.Lib.Web.ContentTypeUtil.GetSubType(contentType)}";
        }

        public static string GetContentTypeFromExtension(string pathOrExtension)
        {
            if (string.IsNullOrWhiteSpace(pathOrExtension))
                return null;

            var ext = System.IO.Path.GetExtension(pathOrExtension);
            // When no extension is found, the input itself is taken as a bare extension, so "png"
            // maps to "image/png".
            if (string.IsNullOrWhiteSpace(ext))
            {
                if (Regex.IsMatch(ext, @"[\.\\/:]"))
                {
                    return null;
                }
                else
                {
                    ext = pathOrExtension;
                }
            }

            // Dots at either end are trimmed and case is folded, so ".JPG" and "jpeg" both give
            // "image/jpeg".
            ext = ext.Trim('.').ToLowerInvariant();

            // http://www.freeformatter.com/mime-types-list.html
            switch (ext)
            {
                case "jpg":
                case "jpeg":
                    return "image/jpeg";

                case "png":
                    return "image/png";

                case "gif":
                    return "image/gif";

                case "webp":
                    return "image/webp";

                case "bmp":
                    return "image/bmp";

                case "tif":
                case "tiff":
                    return "image/tiff";

                case "eps":
                    return "image/eps";

                case "psd":
                    return "application/octet-stream";

                case "mp4":
                    return "video/mp4";

                case "mov":
                    return "video/quicktime";

                case "wmv":
                    return "video/x-ms-asf";

                case "cr2":
                    return "image/x-canon-cr2";

                case "nef":
                    return "image/x-nikon-nef";

                // https://www.iana.org/assignments/media-types/image/heic
                case "heic":
                    return "image/heic";

                case "heif":
                    return "image/heif";

                // Unlisted extensions give null, so callers must handle an unknown type.
                default:
                    return null;
            }
        }
    }
}
