/*
 * Proxies browser REST calls through this web app to the QuasaRo core. OPTIONS preflights are
 * answered locally, with CORS headers added only when the Origin matches the configured site's
 * authority. Requests outside the handler path get a not-found response. All other requests have
 * their body read as text and are forwarded through the base class to the real URI. The
 * manual-auth variant clears DenyAnonymous, passes the caller's own Authorization and
 * IVAuthorization headers through, and produces no authorization value of its own.
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Web.SessionState;
using Microsoft.Extensions.Logging;
using QuasaRo.Client.Net;
using QuasaRo.Common.Web;
using QuasaRo.Client.Configuration;
using QuasaRo.Client.Web.Legacy;

namespace QuasaRo.Client.Web.Rest
{
    public class CoreRestProxyHandler : QuasaRoCoreProxy, IRequiresSessionState
    {
        private readonly Uri _quasaRoUri;

        public CoreRestProxyHandler(QuasaRoClientOptions options, IClientFactory clientFactory, string path)
            :base(options, clientFactory, path)
        {
            // Preflights are answered only for the configured QuasaRo site (its UI, else its API address).
            _quasaRoUri = options.UiUrl ?? options.GetApiUri();
        }

        public override void ProcessRequest(HttpContextBase context)
        {
            var request = context.Request;
            var proxyResponse = context.Response;
            if (request.HttpMethod == "OPTIONS")
            {
                Logger?.LogTrace("Options request");
                var origin = request.Headers["Origin"];
                if(!string.IsNullOrWhiteSpace(origin) && string.Equals(origin, new Uri(request.Url, _quasaRoUri).GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
                {
                    Logger?.LogTrace("Setting origin headers: " + origin);
                    proxyResponse.AddHeader("Access-Control-Allow-Origin", origin);
                    proxyResponse.AddHeader("Access-Control-Allow-Methods", "POST, OPTIONS, GET");
                    proxyResponse.AddHeader("Access-Control-Allow-Headers", "Content-Type, Accept, IVAuthorization, Authorization, x-requested-with");
                    proxyResponse.AddHeader("Access-Control-Allow-Credentials", "true");
                } else
                {
                    Logger?.LogWarning("Bad OPTIONS request");
                }
                // A preflight never reaches the backend, whether or not CORS headers were added.
                return;
            }
            var absoluteRequestPath = request.Url.AbsolutePath;
            if (string.IsNullOrEmpty(GetLocalPath(absoluteRequestPath)))
            {
                Logger?.LogDebug("url not in our path '/" + HandlerPath + "'. Sending FileNotFound");
                HttpHandlerBase.SendFileNotFoundResponse(context);
                return;
            }

            string content;
            // The whole body is buffered as a string before forwarding; disposing the reader also
            // closes the input stream.
            using (var reader = new StreamReader(request.InputStream))
            {
                content = reader.ReadToEnd();
            }

            var realUrl = GetRealUri(context);

            PerformRealRequest(context, realUrl, content);
        }
    }

    public class ManualAuthCoreRestProxyHandler : CoreRestProxyHandler
    {
        public ManualAuthCoreRestProxyHandler(QuasaRoClientOptions options, IClientFactory clientFactory, string path)
            : base(options, clientFactory, path)
        {
            DenyAnonymous = false;
        }

        protected override bool CopyRequestHeaders(string name, string value, IHttpWebRequest dest)
        {
            // ToLower makes the match case-insensitive; both credential headers are copied as sent
            // and reported as handled, while other headers follow the base rules.
            switch (name.ToLower())
            {
                case "authorization":
                case "ivauthorization":
                    dest.Headers.Add(name, value);
                    return true;
                default:
                    return base.CopyRequestHeaders(name, value, dest);
            }
        }

        protected override string GetAuthorizationValue(HttpRequestBase request, bool forceNewAuthToken)
        {
            // Returning null supplies no handler-made token, and forceNewAuthToken is ignored.
            return null;
        }
    }
}
