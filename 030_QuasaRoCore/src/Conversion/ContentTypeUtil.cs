using System;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Conversion
{
    /// <summary>
    /// String constants and helpers for MIME content types. All comparisons ignore case.
    /// </summary>
    [Obsolete("Use QuasaRo.Common.Lib.Web.ContentTypeUtil instead")]
    public static class ContentTypeUtil
    {
        // ReSharper disable InconsistentNaming
        public const string MediaUnknown = "media/unknown";
        public const string ImagePng = "image/png";
        public const string ImageJpeg = "image/jpeg";
        public const string ImageGif = "image/gif";
        public const string ImageJpg = "image/jpg";
        public const string ImageSvg = "image/svg+xml";
        public const string ApplicationOctetStream = "application/octet-stream";
        public const string ImageTiff = "image/tiff";
        public const string ImageEps = "image/eps";
        public const string ApplicationZip = "application/zip";
        public const string ApplicationPdf = "application/pdf";
        public const string VideoMp4 = "video/mp4";
        public const string ApplicationPostscript = "application/postscript";
        public const string TextPlain = "text/plain";
        public const string ApplicationJson = "application/json";


        // ReSharper restore InconsistentNaming

        public static string CalculateContentType(MediaFormatOutputTypes mediaFormatOutputType, string originalContentType)
        {
            switch (mediaFormatOutputType)
            {
                case MediaFormatOutputTypes.Gif:
                    return ImageGif;
                case MediaFormatOutputTypes.Jpeg:
                    return ImageJpeg;
                case MediaFormatOutputTypes.Keep:
                    // Returns the incoming value unchanged, so this is only as accurate as the
                    // caller's original content type.
                    return originalContentType; // Not always true, if the ResizeResult contentType is not set correctly
                case MediaFormatOutputTypes.Png:
                    return ImagePng;
                case MediaFormatOutputTypes.Tiff:
                    return ImageTiff;
                case MediaFormatOutputTypes.WebSafe:
                    // Content types that are not web safe fall back to PNG, and web-safe types are
                    // kept as they are.
                    if (!IsWebSafe(originalContentType))
                    {
                        return ImagePng;
                    }

                    return originalContentType;
                default:
                    return ApplicationOctetStream;
            }

        }

        /// <summary>
        /// Only GIF, PNG, JPEG and the "image/jpg" form count as web safe. Null or empty input
        /// gives false.
        /// </summary>
        public static bool IsWebSafe(string contentType)
        {
            if (String.IsNullOrEmpty(contentType))
            {
                return false;
            }

            if (contentType.Equals(ImageGif, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }

            if (contentType.Equals(ImagePng, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }

            if (contentType.Equals(ImageJpeg, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }

            if (contentType.Equals(ImageJpg, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }

            return false;
        }

        public static bool IsImage(string contentType)
        {
            if (String.IsNullOrEmpty(contentType))
            {
                return false;
            }

            return contentType.StartsWith("image/", StringComparison.CurrentCultureIgnoreCase);
        }

        public static bool IsVideo(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return false;
            }

            return contentType.StartsWith("video/", StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Returns the text after the first slash, for example "svg+xml" from "image/svg+xml". It
        /// returns null when there is no slash or nothing follows it.
        /// </summary>
        public static string GetSubType(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return null;
            }

            int pos = contentType.IndexOf('/');
            if (pos < 0)
            {
                return null;
            }

            string subType = contentType.Substring(pos + 1);
            if (!string.IsNullOrEmpty(subType))
            {
                return subType;
            }

            return null;
        }

        /// <summary>
        /// Returns the text before the first slash. If there is no slash, the whole string is
        /// returned.
        /// </summary>
        public static string GetType(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return null;
            }

            int pos = contentType.IndexOf('/');
            if (pos < 0)
            {
                return contentType;
            }

            return contentType.Substring(0, pos);
        }
    }
}
