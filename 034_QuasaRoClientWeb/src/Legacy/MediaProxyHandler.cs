/*
 * Proxies media streaming requests to the core API's mediastreamservice endpoint under the handler
 * path, and sends no request body. Access and authorization accept an ivauthorization value from a
 * header or from the query string. Range is kept out of the forwarded request headers, and ETag
 * and Accept-Ranges are kept out of the client response. Subclasses change the path and clear
 * DenyAnonymous to serve media without a token.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using Microsoft.Extensions.Logging;
using QuasaRo.Client.Net;
using QuasaRo.Client.Rest;
using QuasaRo.Common;
using QuasaRo.Client.Configuration;
using QuasaRo.Common.Configuration;
using QuasaRo.Common.Web;

namespace QuasaRo.Client.Web.Legacy
{
    public class MediaProxyHandler : QuasaRoCoreProxy
    {
        public MediaProxyHandler(QuasaRoClientOptions options, IClientFactory clientFactory, string path = "media")
            : base(options, clientFactory, path)
        {
            DenyAnonymous = true;
        }

        protected override bool IsAccessAllowed(HttpContextBase context)
        {
            // Any non-blank ivauthorization value, in a header or the query, grants access before
            // the base check runs; the value itself is passed on to the core and not checked here.
            if (!string.IsNullOrWhiteSpace(context.Request.Headers["ivauthorization"]))
            {
                return true;
            }
            if (!string.IsNullOrWhiteSpace(context.Request.QueryString["ivauthorization"]))
            {
                return true;
            }
            return base.IsAccessAllowed(context);
        }

        protected override string GetCoreUrl(HttpContextBase context)
        {
            // The media service sits below the API address. For example, an API address ending in
            // "api" with handler path "media" becomes "api/mediastreamservice/media", and
            // GetRealUri appends the local path to that.
            return VirtualPathUtility.AppendTrailingSlash(base.GetCoreUrl(context)) + "mediastreamservice/" + HandlerPath;
        }

        public override void ProcessRequest(HttpContextBase context)
        {
            var realUrl = GetRealUri(context);
            Logger?.LogTrace("realUrl: " + realUrl);
            // Null content means no body is written, whatever the HTTP method.
            PerformRealRequest(context, realUrl, null);
        }

        protected override string GetAuthorizationValue(HttpRequestBase request, bool forceNewAuthToken)
        {
            // Handlers that allow anonymous access add no token here, though CopyRequestHeaders
            // still uses an ivauthorization request header if one is present.
            if (!DenyAnonymous)
            {
                return null;
            }

            // A query value is used only when no ivauthorization header was found, because
            // CopyRequestHeaders calls this method only in that case.
            var authValue = request.QueryString["ivauthorization"];
            if (!string.IsNullOrWhiteSpace(authValue))
            {
                return authValue;
            }
            return base.GetAuthorizationValue(request, forceNewAuthToken);
        }

        protected override bool CopyRequestHeaders(string name, string value, IHttpWebRequest dest)
        {
            switch (name.ToLower())
            {
                // Returning true marks Range as handled, so the base loop skips it and it is never
                // forwarded.
                case "range":
                    return true;
                default:
                    return base.CopyRequestHeaders(name, value, dest);
            }
        }

        protected override bool CopyResponseHeader(string name, string value, HttpResponseBase dest)
        {
            switch (name.ToLower())
            {
                // Both are reported as handled and so never reach the client response; the base
                // copy has already removed any ETag set on it.
                case "etag":
                    return true;
                case "accept-ranges":
                    return true;
                default:
                    return base.CopyResponseHeader(name, value, dest);
            }
        }
    }
}
