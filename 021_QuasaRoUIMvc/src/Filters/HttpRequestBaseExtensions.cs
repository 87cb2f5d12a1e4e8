using System;
using System.Web;

namespace QuasaRo.UI.Mvc.Filters
{
    public static class HttpRequestBaseExtensions
    {
        /// <summary>
        /// Tells if the request is a JSON request (Accept-header: JSON).
        /// </summary>
        /// <param name="request">Request.</param>
        /// <returns>True if it is a request for JSON.</returns>
        public static bool IsJsonRequest(this HttpRequestBase request)
        {
            // A null request or missing headers count as "not JSON" rather than throwing.
            if (request?.Headers == null)
            {
                return false;
            }

            // The header must equal "application/json" exactly, ignoring case; an Accept with
            // several types or parameters does not match.
            return String.Equals(request.Headers["Accept"], "application/json", StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
