/*
 * Builds a media URL by turning a media key and name into a sanitised relative path and joining it
 * to a content URL, which may be absolute, scheme-relative ("//host/...") or plain relative. It
 * also has a helper that ensures a URL ends with a slash.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;

namespace QuasaRo.Core.Service.Util
{
    public static class MediaUrlUtil
    {
        /// <summary>
        /// Gets media URL. Resolves the media path against the given content url.
        /// </summary>
        public static Uri CreateUrl(Uri contentUrl, string mediaKeyAndName, bool? isPublished = false,
            bool isDownload = false)
        {
            var format = "{0}{1}{2}";

            // A null isPublished adds no prefix, true adds "publishedmedia/" and false adds
            // "media/".
            var type = isPublished.HasValue ? (isPublished == true ? "publishedmedia" : "media") + "/" : "";

            // For example, isPublished false, isDownload true and "12/My File's.jpg" give
            // "media/Download/12/My_Files.jpg".
            var path = String.Format(format, type, isDownload ? "Download/" : "", UrlEncode(mediaKeyAndName));

            if (contentUrl.IsAbsoluteUri)
            {
                return new Uri(contentUrl, path);
            }

            // http://stackoverflow.com/questions/1969870/does-system-uri-handle-urls-like-scheme-less-absolute-uris
            // In the example above "//www.foo.com".IsAbsolute returns false, Uri.IsAbsoluteUri returns false 
            // but a browser will change it to be http://www.foo.com.
            if (contentUrl.ToString().StartsWith("//"))
            {
                // Splits the scheme-relative URL into host, path, query and fragment, so the media
                // path joins the path while the query and hash stay at the end.
                var match = Regex.Match(contentUrl.ToString(), @"//(?<host>[^/\?\#]+)(?<path>/[^\?\#]*)?(?<query>\?[^\#]*)?(?<hash>\#.*)?");
                if (match.Success)
                {
                    var host = match.Groups["host"].Value;
                    var thePath = match.Groups["path"].Value;
                    var query = match.Groups["query"].Value;
                    var hash = match.Groups["hash"].Value;
                    if (String.IsNullOrEmpty(thePath))
                    {
                        // An empty path becomes the root, so the media path is placed directly
                        // under the host.
                        thePath = "/";
                    }
                    return new Uri("//" + host + VirtualPathUtility.Combine(thePath, path) + query + hash, UriKind.Relative);
                }
            }

            return new Uri(VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(contentUrl.ToString()), path), UriKind.Relative);
        }

        public static string EnsureSlashAtEnd(string url)
        {
            if(url == null)
            {
                throw new ArgumentNullException("url");
            }

            if(!url.EndsWith("/"))
            {
                url += "/";
            }

            return url;
        }


        internal static string UrlEncode(string keyAndName)
        {
            // Removes apostrophes, turns spaces into underscores and other disallowed characters
            // into hyphens, then collapses hyphen runs; "a!!b c" becomes "a-b_c".
            return Regex.Replace(Regex.Replace(keyAndName.Replace("'", "").Replace(" ", "_"), @"[^0-9A-Za-z/\.~_-]", "-", RegexOptions.Compiled), "-+", "-", RegexOptions.Compiled);
        }
    }
}
