/*
 * Gathers named values from a Media object, keyed by AttributeBindName, for HtmlElement.Bind to
 * copy into matching attributes, and derives a base URL from the media URL. The constructor fills
 * Attributes through AddAttributeIfMissing, so a value already present is never replaced. Width
 * and height are added only for WebMedia with positive sizes.
 */
using QuasaRo.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuasaRo.Common.Data.Display
{
    [Serializable]
    public class BindContext
    {

        public string BaseUrl { get; set; }

        public Dictionary<AttributeBindName, string> Attributes { get; set; } = new Dictionary<AttributeBindName, string>();

        public BindContext() { }

        public BindContext(Media media)
        {
            if (media != null)
            {
                BaseUrl = GetBaseUrl(media.Url);
                AddAttributeIfMissing(AttributeBindName.Url, media.Url);
                AddAttributeIfMissing(AttributeBindName.Name, media.Name);
                var webMedia = media as WebMedia;
                if (webMedia != null)
                {
                    if (webMedia.Width > 0)
                    {
                        AddAttributeIfMissing(AttributeBindName.Width, webMedia.Width.ToString(CultureInfo.InvariantCulture));
                    }
                    if (webMedia.Height > 0)
                    {
                        AddAttributeIfMissing(AttributeBindName.Height, webMedia.Height.ToString(CultureInfo.InvariantCulture));
                    }
                    AddAttributeIfMissing(AttributeBindName.AlternateText, "");
                }
            }
        }

        /// <summary>
        /// The first value stored for a key wins; later calls with the same key are ignored instead
        /// of throwing as Dictionary.Add would.
        /// </summary>
        public void AddAttributeIfMissing(AttributeBindName attribute, string value)
        {
            if (Attributes.ContainsKey(attribute))
            {
                return;
            }

            Attributes.Add(attribute, value);
        }

        private string GetBaseUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            // A publishedmedia segment takes precedence; a plain media segment is looked for only
            // when it is absent.
            return GetMatchingPathSegment(url, "publishedmedia") ?? GetMatchingPathSegment(url, "media");
        }

        /// <summary>
        /// Matches paths to vaults.
        /// </summary>
        /// <param name="url">URL to match</param>
        /// <param name="segment">Path segment to match</param>
        /// <returns></returns>
        private static string GetMatchingPathSegment(string url, string segment)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            var subSegment = "/" + segment + "/";
            // LastIndexOf cuts at the last occurrence and ignores case. Example: url
            // "/a/Media/x.png" with segment "media" gives index 2 and length 7, and returns
            // "/a/Media/" with the trailing slash.
            var index = url.LastIndexOf(subSegment, StringComparison.InvariantCultureIgnoreCase);
            if (index >= 0)
            {
                return url.Substring(0, index + subSegment.Length);
            }
            return null;
        }
    }
}
