/*
 * Answers requests under the "embed" path with a redirect to the same path and query on the
 * configured UI address, without proxying anything. Anonymous callers are allowed, and a request
 * without a URL gets a not-found response.
 */
using System;
using System.Net.Http;
using System.Web;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuasaRo.Client.Web;
using QuasaRo.Common;
using QuasaRo.Common.Configuration;
using QuasaRo.Common.Data;

using QuasaRo.Common.Web;
using QuasaRo.Client.Configuration;

namespace QuasaRo.Client.Web.Legacy
{
    public class EmbedRedirectHandler : RouteHandlerBase
    {
        private readonly Uri _quasaRoUiUri;

        public EmbedRedirectHandler(IOptions<QuasaRoClientOptions> options)
            :this(options.Value)
        {
        }

        public EmbedRedirectHandler(QuasaRoClientOptions options)
            : base("embed")
        {
            _quasaRoUiUri = options.GetUiUri();

            DenyAnonymous = false;
        }

        public override void ProcessRequest(HttpContextBase context)
        {
            if (context.Request.Url == null)
            {
                HttpHandlerBase.SendFileNotFoundResponse(context);
                return;
            }

            var relativeUri = CalculateRedirectUri(context.Request.Url);

            // Passing false keeps Redirect from ending the response through a thread abort, and
            // CompleteRequest then skips the remaining pipeline stages.
            context.Response.Redirect(relativeUri.ToString(), false);

            context.ApplicationInstance.CompleteRequest();
        }

        internal Uri CalculateRedirectUri(Uri requestUrl)
        {
            var apiCallPath = GetLocalPath(requestUrl.AbsolutePath);

            // The leading slash makes the path rooted, so it replaces any path in the UI address
            // instead of extending it; only scheme, host and port come from _quasaRoUiUri.
            return new Uri(_quasaRoUiUri, "/" + HandlerPath + apiCallPath + requestUrl.Query);
        }
    }
}
