using System;
using System.Web;
using QuasaRo.Common.Extensions;
using Microsoft.Extensions.Logging;

namespace QuasaRo.Common.Web
{
    /// <summary>
    /// When cookies are set for a response, this components
    /// modifies the response so that is contains a standard P3P header
    /// </summary>
    public class P3PModule : IHttpModule
    {
        /// <summary>
        /// Created lazily on first use; stays null if LogUtil returns no logger, and every call is
        /// null-guarded.
        /// </summary>
        private static ILogger? _logger;
        private static ILogger? Logger => _logger ??= LogUtil.Logger<P3PModule>();

        /// <summary>
        /// Dispose resources: does nothing
        /// </summary>
        public void Dispose()
        {
            // do nothing
        }

        /// <summary>
        /// Add handlers for http module
        /// </summary>
        /// <param name="app"></param>
        public void Init(HttpApplication app)
        {
            // I really wanted to attach the handler to "PreSendContent" but .NET
            // just won't let you do it
            app.EndRequest += new EventHandler(app_EndRequest);
        }

        /// <summary>
        /// Event handler that actually creates the P3P header
        /// </summary>
        private void app_EndRequest(object sender, EventArgs e)
        {
            // if we haven't already added it, and there are cookies being sent
            // add the header (this module is designed to ensure that the header
            // is sent whenever cookies are sent, since IE will start blocking cookies
            // if it doesn't receive the header)
            try
            {
                // The header is only added when the response carries cookies, so responses without
                // cookies stay unchanged.
                if (HttpContext.Current.Response.Cookies.Count > 0)
                {
                    P3PUtil.AddP3PHeader(HttpContext.Current.Response);
                }
            } catch (HttpException ex)
            {
                Logger?.LogDebug(ex, "Couldn't add P3P header");
            }
        }

    }

}
