/*
 * Helpers for the imaging library: they map formats to MIME types, map a quality byte to the
 * scales of the PNG and JPEG codecs, and decide whether a content type should be handled. Part of
 * that decision comes from comma-separated exclude and include lists in CoreConfigurationSection,
 * which are read on every check.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Core.Configuration;
using Leadtools;

namespace QuasaRo.Core.Conversion
{
    public static class LeadtoolsUtil
    {
        public static string GetContentType(RasterImageFormat fmt)
        {
            // The substring tests run before the switch, so any format whose name contains "jpeg",
            // such as TifJpeg, maps to image/jpeg before the "tif" test is reached.
            var formatName = fmt.ToString().ToLower();
            if (formatName.Contains("jpeg")) return "image/jpeg";
            if (formatName.Contains("tif")) return "image/tiff";
            if (formatName.Contains("eps")) return "image/eps";
            switch (fmt)
            {
                case RasterImageFormat.Gif:
                    return "image/gif";
                case RasterImageFormat.Png:
                    return "image/png";
                default:
                    // Other formats use their enum name as it stands, case included, for example
                    // "image/Bmp".
                    return string.Format("image/{0}", fmt);
            }
        }

        public static int GetPngQuality(byte quality)
        {
            // Maps quality to a 0–9 level that falls as quality rises. Example: 100 gives 9 and
            // then 0, 50 gives 4 and then 5, and 0 gives 9.
            var q = (int) (quality/11.11);
            if (q < 0) q = 0;
            else if (q > 9) q = 9;
            q = Math.Abs(q - 9);
            return q;
        }

        public static int GetJpegQuality(byte quality)
        {
            // Maps quality to a value of 2–255 that falls as quality rises. Example: 100 becomes
            // 255, is clamped to 253 and returns 2, while 50 becomes 127 and returns 128.
            var q = (int) (quality*2.55);
            if (q < 0) q = 0;
            else if (q > 253) q = 253;
            q = Math.Abs(q - 255);
            return q;
        }

        /// <summary>
        /// The checks run in order: a configured exclusion beats everything, then images other than
        /// SVG and WebP, then EPS, then an octet-stream named .psd, and finally the include list. A
        /// null contentType throws.
        /// </summary>
        public static bool IsSupportedContentType(string contentType, string contentBaseName = null)
        {
            if (contentType == null) throw new ArgumentNullException("contentType");
            if (IsMimeTypeExcludedByConfiguration(contentType)) return false;

            // cant use .is image, if comes from content base then NULL
            if (ContentTypeUtil.IsImage(contentType))
            {
                if (string.Equals(contentType, "image/svg+xml", StringComparison.CurrentCultureIgnoreCase)) return false;

                if (string.Equals(contentType, "image/webp", StringComparison.CurrentCultureIgnoreCase)) return false;
                return true;
            }
            if (contentType.Equals("image/eps", StringComparison.InvariantCultureIgnoreCase)) return true;

            //cause PHOTOSHOP
            if (string.Equals("application/octet-stream", contentType, StringComparison.CurrentCultureIgnoreCase)
                && !string.IsNullOrEmpty(contentBaseName))
            {
                // Only the file name's extension is checked, case-insensitively, because a generic
                // binary type carries no image format.
                var ext = Path.GetExtension(contentBaseName);
                if (!string.IsNullOrEmpty(ext))
                {
                    // PHOTOSHOP
                    if(ext.ToLower() == ".psd") return true;
                }
            }
            if (IsMimeTypeIncludedByConfiguration(contentType)) return true;
            return false;
        }

        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords")]
        static bool IsMimeTypeExcludedByConfiguration(string contentType)
        {
            return CheckMimeTypeAgainstConfiguration(contentType, CoreConfigurationSection.Instance.LeadToolsExcludeMimeTypes);
        }
        static bool IsMimeTypeIncludedByConfiguration(string contentType)
        {
            return CheckMimeTypeAgainstConfiguration(contentType, CoreConfigurationSection.Instance.LeadToolsIncludeMimeTypes);
        }
        static bool CheckMimeTypeAgainstConfiguration(string contentType, string contentTypes)
        {
            contentTypes = contentTypes ?? "";
            return contentTypes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                           .Select(o => o.Trim())
                           .Select(type => type.Contains("*") ?
                               contentType.StartsWith(type.Substring(0, type.IndexOf("*", StringComparison.InvariantCultureIgnoreCase)), true, CultureInfo.InvariantCulture) :
                               contentType.Equals(type, StringComparison.InvariantCultureIgnoreCase)).Any(result => result);
        }
    }
}
