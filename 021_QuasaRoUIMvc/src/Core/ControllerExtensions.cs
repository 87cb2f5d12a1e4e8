/*
 * Proxies a GET for a fixed URL into the current MVC response. Selected incoming request headers
 * are copied onto an HttpWebRequest, and a whitelist of upstream response headers is copied back.
 * The body is then streamed out in blocks, with chunk framing rewritten when upstream used chunked
 * transfer. An upstream HTTP error status is passed through. Any other web failure becomes a
 * logged 500.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.UI.Mvc.Core
{
    public static class ControllerExtensions
    {
        /// <summary>
        /// Only wraps the URL; no request is made until MVC executes the returned result.
        /// </summary>
        public static HttpGetActionResult HttpGet(this Controller controller, Uri url)
        {
            return new HttpGetActionResult(url);
        }
    }

    public class HttpGetActionResult : ActionResult
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(HttpGetActionResult));

        private readonly Uri _url;

        public HttpGetActionResult(Uri url)
        {
            _url = url;
        }

        public override void ExecuteResult(ControllerContext context)
        {
            var request = context.HttpContext.Request;
            var response = context.HttpContext.Response;
            // WebRequest.Create returns an HttpWebRequest for http and https URLs, and its method
            // defaults to GET. For other schemes the cast throws.
            var requestDataStream = (HttpWebRequest)(WebRequest.Create(_url));
            // Runs outside the try. A malformed incoming header, such as a non-numeric
            // Content-Length, therefore throws out of ExecuteResult instead of becoming a status
            // code.
            CopyRequestHeaders(request, requestDataStream);
            try
            {
                var httpWebResponse = (HttpWebResponse)requestDataStream.GetResponse();
                CopyResponseHeaders(httpWebResponse, response);
                // Server output caching is switched off for this response. The Vary settings keep
                // ASP.NET from adding query-parameter or "*" Vary values.
                response.Cache.SetValidUntilExpires(true);
                response.Cache.VaryByParams.IgnoreParams = true;
                response.Cache.SetOmitVaryStar(true);
                response.Cache.SetNoServerCaching();
                using (var sources = httpWebResponse.GetResponseStream())
                {
                    // For a chunked upstream body, each block is framed as its size in hex, a line
                    // break, the data and another line break. A full 65535-byte block is announced
                    // as FFFF.
                    var isChunked = httpWebResponse.Headers[HttpResponseHeader.TransferEncoding] == "chunked";
                    using (var output = response.OutputStream)
                    {
                        // Copies in blocks of up to 65535 bytes and stops when a read returns zero
                        // or less.
                        var buffer = new byte[65535];
                        response.Buffer = true;
                        while (true)
                        {
                            var i = StreamExtensions.ReadExact(sources, buffer, 0, 65535);
                            if (i <= 0)
                            {
                                break;
                            }
                            if (isChunked)
                            {
                               output.WriteIntAsHex(i);
                           
                               output.WriteNewLine();
                            }

                            output.Write(buffer, 0, i);
                           
                            if (isChunked)
                            {   
                                output.WriteNewLine();
                            }
                        }

                        if (isChunked)
                        {
                            // write last 0 length bit
                            output.WriteIntAsHex(0);
                            // The first line break ends the zero-size line and the second closes
                            // the empty trailer section.
                            output.WriteNewLine();
                            output.WriteNewLine();
                        }

                    }
                }
            }
            catch (WebException ex)
            {
                // An upstream HTTP error such as 404 passes on its status code and description,
                // but its body is not copied. Failures with no HTTP response, such as name
                // resolution or timeouts, become 500 with the exception message and are logged.
                if (ex.Response is HttpWebResponse)
                {
                    response.StatusCode = (int)((HttpWebResponse)ex.Response).StatusCode;
                    response.StatusDescription = ((HttpWebResponse)ex.Response).StatusDescription;
                    ex.Response.Close();
                }
                else
                {
                    response.StatusCode = (int)HttpStatusCode.InternalServerError;
                    response.StatusDescription = ex.Message;
                    Log.Error(ex);
                }
            }
        }

        private static void CopyResponseHeaders(HttpWebResponse source, HttpResponseBase dest)
        {
            // Content-Type goes to the dedicated property. Only the headers listed below are
            // copied, so others such as Set-Cookie or Content-Length are dropped.
            dest.ContentType = source.Headers[HttpResponseHeader.ContentType];
            var headers = source.Headers;
            foreach (var name in headers.AllKeys)
            {
                switch (name)
                {
                    case "Content-Disposition":
                    case "Content-Type":
                    case "Content-Encoding":
                    case "ETag":
                    case "Date":
                    case "Cache-Control":
                    case "Last-Modified":
                    case "Accept-Ranges":
                    case "Expires":
                    case "Server":
                    case "Transfer-Encoding":
                        var value = headers[name];
                        dest.Headers.Add(name, value);
                        break;
                }
            }
        }

        private static void CopyRequestHeaders(HttpRequestBase source, HttpWebRequest dest)
        {
            // HttpWebRequest refuses several standard headers through Headers.Add, so those are
            // mapped to their properties instead. Connection, Host, Date and Transfer-Encoding are
            // skipped.
            var headers = source.Headers;
            foreach (var key in headers.AllKeys)
            {
                var value = headers[key];
                switch (key)
                {
                    case "Connection":
                    case "Host":
                    case "Date":
                    case "Transfer-Encoding":
                        break;
                    case "Content-Length":
                        dest.ContentLength = int.Parse(value);
                        break;
                    case "Accept":
                        dest.Accept = value;
                        break;
                    case "Expect":
                        dest.Expect = value;
                        break;
                    case "If-Modified-Since":
                        dest.IfModifiedSince = DateTime.Parse(value);
                        break;
                    case "Range":
                        // Offset 100 with Length 50 becomes AddRange(100, 149).
                        var range = Common.Lib.Web.Range.Parse(value);
                        // AddRange takes inclusive start and end positions; a length of 0 runs to the end.
                        if (range.Length == 0)
                            dest.AddRange(range.Offset);
                        else
                            dest.AddRange(range.Offset, range.Offset + range.Length - 1);
                        break;
                    case "Referer":
                        dest.Referer = value;
                        break;
                    case "User-Agent":
                        dest.UserAgent = value;
                        break;
                    case "Content-Type":
                        dest.ContentType = value;
                        break;
                    default:
                        try
                        {
                            dest.Headers.Add(key, value);
                        }
                        catch (Exception ex)
                        {
                            // Any other header the request refuses is rethrown with its name and
                            // value in the message.
                            throw new ApplicationException("Error setting header " + key + " to value " + value + ". " + ex.Message, ex);
                        }
                        break;
                }
            }
        }
    }
}
