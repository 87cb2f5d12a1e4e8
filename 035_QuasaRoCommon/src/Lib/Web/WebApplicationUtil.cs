using System;
using System.Web;

namespace QuasaRo.Common.Lib.Web
{
    public static class WebApplicationUtil
    {
        /// <summary>
        /// Gets the current application URI.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>Contextual URI of the current appliation, e.g.
        /// http://myhost/my/app (as http://myhost/my/app/ since the context adds a slash).</returns>
        public static Uri GetCurrentApplicationUri(string path=null)
        {
            return GetCurrentApplicationUri(HttpContextBaseFactory.Instance.Current, null, path);
        }

        /// <summary>
        /// Overload with no fallback, so a missing context or request URL returns null unless a
        /// path is given.
        /// </summary>
        public static Uri GetCurrentApplicationUri(HttpContextBase current, string path)
        {
            return GetCurrentApplicationUri(current, null, path);
        }

        /// <summary>
        /// Gets the current application URI.
        /// </summary>
        /// <param name="current">The current.</param>
        /// <param name="fallbackApplicationUri">if current is null or Request.Url is null, the fallback value is returned.</param>
        /// <param name="path">The path.</param>
        /// <returns>Contextual URI of the current appliation, e.g. 
        /// http://myhost/my/app (as http://myhost/my/app/ since the context adds a slash).</returns>
        public static Uri GetCurrentApplicationUri(HttpContextBase current, Uri fallbackApplicationUri=null, string path = null)
        {
            // Stays as the fallback only when there is no context, request or request URL.
            Uri applicationUri = fallbackApplicationUri;
            if(current!=null && current.Request!=null && current.Request.Url!=null)
            {
                var uri = current.Request.Url;

                applicationUri = new Uri(uri.Scheme + Uri.SchemeDelimiter + uri.Host + (uri.IsDefaultPort ? "" : ":" + uri.Port));

                // The trailing slash makes the base a directory, so a later relative combine
                // appends under the app path instead of replacing its last segment.
                if (!string.IsNullOrEmpty(current.Request.ApplicationPath))
                    applicationUri = new Uri(applicationUri,
                                             VirtualPathUtility.AppendTrailingSlash(current.Request.ApplicationPath));
            }

            // With a path but a null base (no context and no fallback), this throws; the path is
            // resolved relative to the application's local path.
            if (!string.IsNullOrEmpty(path))
                applicationUri = new Uri(applicationUri, VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(applicationUri.LocalPath), path));

            return applicationUri;
        }
    }
}
