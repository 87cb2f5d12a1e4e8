using System;
using System.Web;
using QuasaRo.Common.Extensions;

namespace QuasaRo.Common.Web
{
    /// <summary>
    /// Builds absolute application URIs from the incoming request's scheme, host and port.
    /// </summary>
    public static class WebApplicationUtil
    {
        /// <summary>
        /// When HttpContext is not available in current thread this will be null
        /// </summary>
        /// <param name="path">Possible path involved</param>
        /// <returns></returns>
        public static Uri? GetCurrentApplicationUri(string? path = null)
        {
            // Passes no fallback, so this returns null when there is no HttpContext on the current
            // thread.
            return GetCurrentApplicationUri(HttpContextBaseFactory.Instance.Current, null, path);
        }

        /// <summary>
        /// Returns the current application uri based on the current httpContext
        /// e.g. https://localhost:4250/MyApplication/
        /// </summary>
        /// <param name="current"></param>
        /// <param name="path">Possible path involved</param>
        /// <returns></returns>
        public static Uri? GetCurrentApplicationUri(HttpContextBase current, string path)
        {
            return GetCurrentApplicationUri(current, null, path);
        }

        /// <summary>
        /// Returns the current application uri based on the current httpContext
        /// e.g. https://localhost:4250/MyApplication/
        /// </summary>
        /// <param name="current"></param>
        /// <param name="fallbackApplicationUri">When current is not available, use this uri as fallback</param>
        /// <param name="path">Possible path involved</param>
        /// <returns></returns>
        public static Uri? GetCurrentApplicationUri(HttpContextBase? current, Uri? fallbackApplicationUri = null, string? path = null)
        {
            // The fallback is used only when there is no context, request or request URL;
            // otherwise it is ignored.
            Uri? uri = fallbackApplicationUri;
            if (current != null && current.Request != null && current.Request.Url != null)
            {
                Uri requestUri = current.Request.Url;
                uri = new Uri(requestUri.Scheme + Uri.SchemeDelimiter + requestUri.Host + (requestUri.IsDefaultPort ? "" : ":" + requestUri.Port));

                if (!string.IsNullOrEmpty(current.Request.ApplicationPath))
                {
                    // The trailing slash matters. Without it, relative resolution would replace
                    // the last segment: "/MyApplication" plus "x" would give "/x".
                    uri = new Uri(uri, VirtualPathUtility.AppendTrailingSlash(current.Request.ApplicationPath));
                }
            }

            if (uri != null && !string.IsNullOrEmpty(path))
            {
                uri = new Uri(uri, VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(uri.LocalPath), path));
            }
            return uri;
        }
    }
}
