/*
 * Base for handlers that forward an incoming ASP.NET request to the core API and stream the answer
 * back. GetRealUri maps the part of the path under the handler onto the core address and keeps the
 * query. PerformRealRequest then creates the outgoing request, copies the headers, writes any
 * body, and copies status, headers and body back. Redirects into the core are rewritten to the
 * handler's own base URL, and a 401 is retried once with a fresh token before access is denied.
 * Subclasses adjust the URL, the authorization and single headers through virtual hooks.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using QuasaRo.Client.Configuration;
using QuasaRo.Client.Net;
using IHttpWebResponse = QuasaRo.Client.Net.IHttpWebResponse;
using QuasaRo.Client.Rest;
using QuasaRo.Common;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Common.Configuration;
using QuasaRo.Common.Web;

namespace QuasaRo.Client.Web.Legacy
{
    public abstract class QuasaRoCoreProxy : RouteHandlerBase
    {
        /// <summary>
        /// Static slot filled during service registration; instances of this class use the factory
        /// passed to their constructor instead.
        /// </summary>
        internal static IClientFactory DefaultClientFactory { get; set; }

        private IHttpWebRequestFactory _httpWebRequestFactory;
        private readonly IClientFactory _clientFactory;
        private readonly Uri _coreUri;
        /// <summary>
        /// The full incoming URL is added under this name to the incoming request's headers before
        /// they are copied, so it reaches the core through the default header case.
        /// </summary>
        public const string XForwardedUrlHeaderName = "X-Forwarded-Url";

        protected QuasaRoCoreProxy(QuasaRoClientOptions options, IClientFactory clientFactory, string path)
            : base(path)
        {
            // Read once at construction, so later option changes do not reach an existing handler.
            _coreUri = options.GetApiUri();
            _clientFactory = clientFactory;
        }

        protected virtual string GetQuery(HttpContextBase context)
        {
            return context.Request.Url == null ? null : context.Request.Url.Query;
        }

        /// <summary>
        /// Created on first read as a WebRequestFactory unless another factory has been assigned;
        /// assigning null makes the next read create a new default.
        /// </summary>
        public IHttpWebRequestFactory HttpWebRequestFactory
        {
            get { return _httpWebRequestFactory ?? (_httpWebRequestFactory = new WebRequestFactory()); }
            set { _httpWebRequestFactory = value; }
        }

        protected virtual string GetCoreUrl(HttpContextBase context)
        {
            return _coreUri.ToString();
        }

        protected virtual string GetAuthorizationValue(HttpRequestBase request, bool forceNewAuthToken)
        {
            // Passes forceNewAuthToken through so the retry after a 401 can obtain a new token.
            // The cast requires the current user's channel factory to be an
            // HttpRestClientChannelFactory and throws InvalidCastException for any other type.
            return ((HttpRestClientChannelFactory)_clientFactory.GetCurrentUserClient().ClientChannelFactory).AuthUtil.GetAuthToken(forceNewAuthToken);
        }

        protected internal Uri GetRealUri(HttpContextBase context)
        {
            var apiCallPath = GetLocalPath(context.Request.Url.AbsolutePath);

            // The core URL always gets a trailing slash before the local path is appended, so an
            // address configured with or without one gives the same result. If the combined string
            // does not parse, a UriFormatException is thrown.
            if (!Uri.TryCreate(VirtualPathUtility.AppendTrailingSlash(GetCoreUrl(context)) + apiCallPath, UriKind.RelativeOrAbsolute, out var baseUri))
            {
                throw new UriFormatException("The configured url to QuasaRoCore is not an uri");
            }

            var query = GetQuery(context);
            if (!string.IsNullOrWhiteSpace(query))
            {
                // Overrides may return a query without its question mark, so one is added; for
                // example "a=1" becomes "?a=1" and is appended to the address built above.
                if (!query.StartsWith("?"))
                    query = "?" + query;
                baseUri = new Uri(baseUri?.ToString() + query);
            }
            return baseUri;
        }

        protected void PerformRealRequest(HttpContextBase context, Uri location, string content, bool forceNewAuthToken = false)
        {
            var request = context.Request;
            var proxyResponse = context.Response;

            IHttpWebRequest realRequest = HttpWebRequestFactory.Create(location);

            if (realRequest == null)
            {
                throw new ApplicationException(string.Format("Cannot create request for {0}", location));
            }

            // Redirects are not followed, so a 3xx reaches the code below, where its Location can
            // be rewritten for the caller.
            realRequest.AllowAutoRedirect = false;

            realRequest.Method = request.HttpMethod;

            if (context.Request.Url != null)
                request.Headers.Add(XForwardedUrlHeaderName, context.Request.Url.ToString());

            // Content-Length, Content-Type and Authorization are all set here, before any body is
            // written.
            CopyRequestHeaders(request, realRequest, forceNewAuthToken);

            if (!string.IsNullOrEmpty(content))
            {
                // StreamWriter encodes the body as UTF-8 by default, and disposing it closes the
                // request stream.
                using (var rs = new System.IO.StreamWriter(realRequest.GetRequestStream()))
                {
                    rs.Write(content);
                }
            }

            try
            {
                // Error replies arrive as WebException and are handled in the catch block; success
                // and 3xx statuses continue here.
                var response = realRequest.GetResponse();

                Logger?.LogDebug(string.Format("Got response from {0} {1}", realRequest.Method, realRequest.RequestUri));

                // Headers are copied before the status and body, so Location is already in
                // proxyResponse.Headers when the redirect check below reads it.
                CopyResponseHeaders(response, proxyResponse);

                proxyResponse.StatusCode = (int)response.StatusCode;
                proxyResponse.StatusDescription = response.StatusDescription;

                if (proxyResponse.StatusCode >= 300 && proxyResponse.StatusCode < 400)
                {
                    var loc = proxyResponse.Headers["Location"];

                    Logger?.LogDebug(string.Format("{0} {1} {2} {3}", response.StatusCode, response.StatusDescription, loc, proxyResponse.Headers.AllKeys.Select(k => k + ":" + proxyResponse.Headers[k]).Aggregate((a, b) => a + "," + b)));

                    var coreUrl = VirtualPathUtility.AppendTrailingSlash(GetCoreUrl(context));
                    // For example, with core URL "api/" and Location "api/items/7", the remainder
                    // "items/7" is appended to the handler base URL taken from the raw request
                    // URL. A Location pointing elsewhere is passed on unchanged.
                    if (loc != null && loc.StartsWith(coreUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        var relativeLocation = loc.Substring(coreUrl.Length);
                        var newLoc = GetHandlerBaseUrl(request.RawUrl) + relativeLocation;

                        proxyResponse.RedirectLocation = newLoc;
                    }
                }

                using (var responseStream = response.GetResponseStream())
                {
                    if (responseStream == null)
                        throw new QuasaRoException("Cannot get response stream from sourceResponse");

                    // Only the exact value "chunked" counts. The body is then framed by hand: each
                    // block is written as its byte count in hex, a line break, the bytes and
                    // another line break, and a zero-size chunk plus an empty line ends it.
                    var chunked = response.Headers[HttpResponseHeader.TransferEncoding] == "chunked";

                    using (var outputStream = proxyResponse.OutputStream)
                    {
                        // When each read fills the buffer, a 100000-byte body is sent as 65535 and
                        // then 34465 bytes, which gives chunk sizes FFFF and 86A1 when chunked.
                        var buffer = new byte[65535];
                        int read;

                        while ((read = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (chunked)
                            {
                                outputStream.WriteIntAsHex(read);
                                outputStream.WriteNewLine();
                            }
                            outputStream.Write(buffer, 0, read);
                            if (chunked)
                            {
                                outputStream.WriteNewLine();
                            }
                        }

                        if (chunked)
                        {
                            outputStream.WriteIntAsHex(0);
                            outputStream.WriteNewLine();
                            outputStream.WriteNewLine();
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                // Only HTTP error replies carry a response. Connection failures and similar errors
                // leave it null and end as a 500 whose description is the exception message.
                var response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    // A 503 keeps its Retry-After value on the client response; other statuses
                    // drop it.
                    if (response.StatusCode == HttpStatusCode.ServiceUnavailable && ex.Response.Headers.AllKeys.Contains("Retry-After"))
                    {
                        proxyResponse.Headers.Add("Retry-After", ex.Response.Headers[HttpResponseHeader.RetryAfter]);
                    }

                    // On the first 401 the whole request is repeated with forceNewAuthToken set,
                    // which asks GetAuthorizationValue for a new token; a second 401 sends access
                    // denied. The retry reuses the same content string, so the body is not read
                    // again.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        response.Close();
                        if (!forceNewAuthToken)
                        {
                            PerformRealRequest(context, location, content, true);
                        }
                        else
                        {
                            HttpHandlerBase.SendAccessDeniedResponse(context);
                        }
                        return;
                    }
                    // Any other error status and its description are passed through without a
                    // body.
                    proxyResponse.StatusCode = (int)response.StatusCode;
                    proxyResponse.StatusDescription = response.StatusDescription;
                    response.Close();
                }
                else
                {
                    Logger?.LogError(ex, "Failed to get response from server ");
                    proxyResponse.StatusCode = (int)HttpStatusCode.InternalServerError;
                    proxyResponse.StatusDescription = ex.Message;
                }
                
            }
        }

        /// <summary>
        /// Content-Type is set directly from the source, and ETag, Cache-control and Server are
        /// cleared from the client response first, so only values from the core can remain. Each
        /// source header goes to the CopyResponseHeader hook first; if the hook returns true, the
        /// loop skips it.
        /// </summary>
        protected internal virtual void CopyResponseHeaders(IHttpWebResponse source, HttpResponseBase dest)
        {
            dest.ContentType = source.Headers[HttpResponseHeader.ContentType];
            dest.Headers.Remove("ETag");
            dest.Headers.Remove("Cache-control");
            dest.Headers.Remove("Server");

            var headers = source.Headers;
            foreach (var key in headers.AllKeys)
            {
                var headerValue = headers[key];
                if (CopyResponseHeader(key, headerValue, dest))
                {
                    continue;
                }

                switch (key.ToLower())
                {
                    case "content-type":
                        //dest.ContentType is set above
                        continue;
                    case "cache-control":
                        // Cache-Control is turned into settings on the ASP.NET cache policy
                        // instead of being copied as text.
                        SetCachePolicy(headers[key], dest.Cache);
                        break;
                    default:
                        dest.Headers.Add(key, headerValue);
                        Logger?.LogTrace(key + ":" + headerValue);
                        break;
                }
            }
        }

        /// <summary>
        /// Public, private and no-cache are applied in that order when present, and a max-age sets
        /// the maximum age and turns on sliding expiration. CacheControlHeaderValue.Parse throws
        /// FormatException for a value it cannot parse, and nothing in this class catches that.
        /// </summary>
        private void SetCachePolicy(string cacheControlValue, HttpCachePolicyBase cachePolicy)
        {
            var parsed = CacheControlHeaderValue.Parse(cacheControlValue);

            if (parsed.Public)
            {
                cachePolicy.SetCacheability(HttpCacheability.Public);
            }
            if (parsed.Private)
            {
                cachePolicy.SetCacheability(HttpCacheability.Private);
            }
            if (parsed.NoCache)
            {
                cachePolicy.SetCacheability(HttpCacheability.NoCache);
            }
            if (parsed.MaxAge.HasValue)
            {
                cachePolicy.SetMaxAge(parsed.MaxAge.Value);
                cachePolicy.SetSlidingExpiration(true);
            }
        }

        /// <summary>
        /// Headers that need request properties are routed to them, connection-level headers and
        /// the caller's Authorization are dropped, and ivauthorization is collected as the auth
        /// value. Each header goes to the string hook first. A failure on one header is logged and
        /// the loop continues with the rest.
        /// </summary>
        protected internal virtual void CopyRequestHeaders(HttpRequestBase source, IHttpWebRequest dest, bool forceNewAuthToken)
        {
            var headers = source.Headers;
            string authValue = null;
            foreach (var key in headers.AllKeys)
            {
                var headerValue = headers[key];
                if (CopyRequestHeaders(key, headerValue, dest))
                {
                    continue;
                }

                try
                {
                    switch (key.ToLower())
                    {
                        case "content-length":
                            // A non-numeric or oversized value makes int.Parse throw; the outer
                            // catch logs it and ContentLength is not set.
                            dest.ContentLength = int.Parse(headerValue);
                            Logger?.LogTrace(string.Format("{0}:{1};{2}", key, headerValue, dest.ContentLength));
                            continue;
                        case "accept":
                            dest.Accept = headerValue;
                            Logger?.LogTrace(key + ":" + headerValue + ";" + dest.Accept);
                            continue;
                        case "expect":
                            dest.Expect = headerValue;
                            Logger?.LogTrace(key + ":" + headerValue + ";" + dest.Expect);
                            continue;
                        case "if-modified-since":
                            // Anything from the first semicolon on is cut off before parsing; for
                            // example, a value followed by "; length=123" keeps only the part
                            // before the semicolon. A value that starts with a semicolon is left
                            // whole.
                            var indexOfSemicolon = headerValue.IndexOf(';');
                            if (indexOfSemicolon > 0)
                            {
                                headerValue = headerValue.Substring(0, indexOfSemicolon);
                            }
                            dest.IfModifiedSince = DateTime.Parse(headerValue);
                            Logger?.LogTrace(string.Format("{0}:{1};{2}", key, headerValue, dest.IfModifiedSince));
                            continue;
                        case "referer":
                            dest.Referer = headerValue;
                            Logger?.LogTrace(key + ":" + headerValue + ";" + dest.Referer);
                            continue;
                        case "user-agent":
                            dest.UserAgent = headerValue;
                            Logger?.LogTrace(key + ":" + headerValue + ";" + dest.UserAgent);
                            continue;
                        case "content-type":
                            dest.ContentType = headerValue;
                            Logger?.LogTrace(key + ":" + headerValue + ";" + dest.ContentType);
                            continue;
                        // These describe the connection to this server and are never forwarded.
                        case "connection":
                        case "host":
                        case "date":
                        case "transfer-encoding":
                            continue;
                        // The caller's Authorization is never forwarded. Only an ivauthorization
                        // value, or the value from GetAuthorizationValue, reaches the core as
                        // Authorization.
                        case "authorization":
                            continue;
                        case "ivauthorization":
                            authValue = headerValue;
                            continue;
                        default:
                            try
                            {
                                dest.Headers.Add(key, headerValue);
                                Logger?.LogTrace(key + ":" + headerValue);
                            }
                            catch (Exception ex)
                            {
                                // This adds the header name and value to the message, but the
                                // outer catch still logs the exception and goes on to the next
                                // header.
                                throw new ApplicationException("Error setting header " + key + " to value " + headerValue + ". " +
                                                                ex.Message, ex);
                            }
                            continue;
                    }
                }
                catch (Exception ex)
                {
                    Logger?.LogError(ex, "Cannot parse header '" + key + "' with value '" + headerValue + "'");
                }
            }

            // The ivauthorization header takes precedence; the virtual lookup runs only when it is
            // absent or empty, and nothing is added when both are empty.
            if (string.IsNullOrEmpty(authValue))
            {
                authValue = GetAuthorizationValue(source, forceNewAuthToken);
            }
            if (!string.IsNullOrEmpty(authValue))
            {
                // Sent under the name Authorization; the trace line masks the value.
                dest.Headers.Add(HttpRequestHeader.Authorization.ToString(), authValue);
                Logger?.LogTrace($"{HttpRequestHeader.Authorization}:***");
            }
        }

        /// <summary>
        /// Per-header hook for subclasses. Return true when the header has been handled or should
        /// be dropped, so the default handling is skipped; the base handles none.
        /// </summary>
        protected virtual bool CopyRequestHeaders(string name, string value, IHttpWebRequest dest)
        {
            return false;
        }

        /// <summary>
        /// Same contract for response headers: true keeps the header off the client response unless
        /// the override wrote it itself.
        /// </summary>
        protected virtual bool CopyResponseHeader(string name, string value, HttpResponseBase dest)
        {
            return false;
        }
    }
}
