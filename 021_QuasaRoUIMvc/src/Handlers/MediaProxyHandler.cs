/*
 * Proxies a media request to a backend media stream service and streams the answer back.
 * GetRealUrl builds the backend URL from the configured core address, the last three path segments
 * and the query string. Request headers are copied onto an HttpWebRequest, with restricted ones
 * mapped to typed properties or dropped. Response headers are copied back with some removed or
 * replaced. The body is then copied in blocks, framed by hand as chunks when the backend sent it
 * chunked. Backend errors are turned into the backend's own status or 500.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using QuasaRo.Client.Configuration;
using QuasaRo.Common;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Common.Lib.Logging;

namespace QuasaRo.UI.Mvc.Handlers
{
    public class MediaProxyHandler : IHttpHandler
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (MediaProxyHandler));

        /// <summary>
        /// The handler holds no instance fields, so one instance may serve many requests.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            if (Log.IsDebugEnabled) Log.Debug("ProcessRequest "+context.Request.Url);

            string realUrl = GetRealUrl(context.Request.Url);
            if (Log.IsDebugEnabled) Log.Debug("realUrl: "+realUrl);

            InternalProcessRequest(context, realUrl);
        }

        internal static string GetRealUrl(Uri uri)
        {
            // At least four segments are needed: the leading "/" plus the three segments used
            // below.
            if (uri.Segments.Length < 4)
            {
                throw new ArgumentException(string.Format("Uri is not a valid uri '{0}'. Must be on the format /location/id/name.extension.",uri),"uri");
            }

            /*
                example
                /mediaproxy/media/default/7cb2d9381f554c05a1f9a7b10129550c/bilden.png
            Uri.Segments:
                [0] = /
                [1] = mediaproxy/
                [2] = media/
                [3] = default/
                [4] = 7cb2d9381f554c05a1f9a7b10129550c/
                [5] = bilden.png

             * */

            string realUrl = ClientConfigurationSection.Instance.QuasaRoCore.CurrentAddress.TrimEnd('/');
            // With the example URL the last three segments are "default/", the id segment and
            // "bilden.png". Appended to the core address, they give
            // ".../MediaStreamService/default/<id>/bilden.png".
            realUrl += "/MediaStreamService/";
            realUrl += uri.Segments.Skip(uri.Segments.Length - 3).Aggregate((a, b) => a + b);
            // Lowercasing and the "/mymedia" replacement apply before the query is appended, so
            // the query keeps its case.
            realUrl = realUrl.ToLower().Replace("/mymedia", "/media");

            var query = uri.Query;
			
			if(!string.IsNullOrEmpty(query))
			{
				realUrl += query;
			}
			
            return realUrl;
        }


        private void InternalProcessRequest(HttpContext context, string location)
        {
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;
            

            // Headers must be copied before GetResponse sends the request.
            var backendRequest = (HttpWebRequest)WebRequest.Create(location);

            CopyRequestHeaders(request.Headers, backendRequest);

            try
            {

                // GetResponse throws WebException for error statuses, which the catch below maps
                // onto this response.
                var backendResponse = (HttpWebResponse)backendRequest.GetResponse();

                CopyResponseHeaders(backendResponse.Headers, new HttpResponseWrapper(response));

                // only cache media content
                SetCachePolicy(response);

                
                using (Stream backendStream = backendResponse.GetResponseStream())
                {
                    if (backendStream == null)
                        throw new QuasaRoException("Cannot get response stream from sourceResponse");

                    // CopyResponseHeaders passes the backend's Transfer-Encoding header through. A
                    // chunked backend body is therefore framed again here: each block is preceded
                    // by its size in hex and followed by a line break.
                    bool chunked = backendResponse.Headers[HttpResponseHeader.TransferEncoding] == "chunked";
                    using (Stream quasaRoResponse = response.OutputStream)
                    {
                        // Each read fills at most 65535 bytes, and the loop ends when the backend
                        // stream returns zero bytes.
                        var buf = new byte[65535];
                        int noOfBytesRead;
                        while ((noOfBytesRead = backendStream.Read(buf, 0, 65535)) > 0)
                        {


                            if (chunked)
                            {
                                quasaRoResponse.WriteIntAsHex(noOfBytesRead); // write chunk size
                                quasaRoResponse.WriteNewLine();
                            }

                            quasaRoResponse.Write(buf, 0, noOfBytesRead);

                            if (chunked)
                            {
                                quasaRoResponse.WriteNewLine(); //chunk terminator
                            }
                        }
                        // A zero-size chunk and an empty line end the chunked body.
                        if (chunked)
                        {
                            // terminate
                            quasaRoResponse.WriteIntAsHex(0);
                            quasaRoResponse.WriteNewLine();
                            quasaRoResponse.WriteNewLine();
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                if (Log.IsErrorEnabled)
                {
                    Log.Error("Failed to get file from Core", ex);
                }

                // An HTTP error from the backend keeps its status code and description. Other
                // failures, such as connection errors, become 500 with the exception message.
                var sourceResponse = ex.Response as HttpWebResponse;
                if (sourceResponse != null)
                {
                    response.StatusCode = (int)sourceResponse.StatusCode;
                    response.StatusDescription = sourceResponse.StatusDescription;
                    sourceResponse.Close();
                }
                else
                {
                    response.StatusCode = (int)HttpStatusCode.InternalServerError;
                    response.StatusDescription = ex.Message;

                }
            }
        }

        private void SetCachePolicy(HttpResponse response)
        {
            if (Log.IsDebugEnabled) Log.Debug("SetCachePolicy");
            // Cached copies stay valid until they expire, all query parameters are ignored for
            // variation and "Vary: *" is omitted. The output cache on the server is turned off.
            response.Cache.SetValidUntilExpires(true);
            response.Cache.VaryByParams.IgnoreParams = true;
            response.Cache.SetOmitVaryStar(true);
            response.Cache.SetNoServerCaching();
        }



        internal static void CopyResponseHeaders(WebHeaderCollection headers, HttpResponseBase dest)
        {
            if (Log.IsDebugEnabled) Log.Debug("CopyResponseHeaders");

            // Content-Type is set through the typed property.
            dest.ContentType = headers[HttpResponseHeader.ContentType];
            // ETag is removed here and skipped in the loop, so the proxied response has no ETag.
            // Server is replaced by the proxy's own value.
            dest.Headers.Remove("ETag");
            dest.Headers.Remove("Cache-control");

            dest.Headers.Remove("Server");
            dest.Headers.Add("Server", "IVMediaProxy");

            foreach (var key in headers.AllKeys)
            {
                // The comparison is made on the lowercased key, so "ETag" and "Accept-Ranges" are
                // skipped in any casing.
                var lowerKey = key.ToLower();
                if (lowerKey == "etag") continue;
                if (lowerKey == "accept-ranges") continue;

                // could also use dest.AppendHeader()
                string value = headers[key];
                dest.Headers.Add(key, value);
            }
        }

        internal static void CopyRequestHeaders(NameValueCollection headers, HttpWebRequest dest)
        {
            if (Log.IsDebugEnabled) Log.Debug("CopyRequestHeaders");

            // HttpWebRequest refuses certain headers in its Headers collection. Those are set
            // through typed properties or dropped, and only the rest are added directly.
            foreach (var key in headers.AllKeys)
            {
                string value = headers[key];
                try
                {
                    switch (key.ToLower())
                    {
                        case "content-length":
                            dest.ContentLength = Int32.Parse(value);
                            break;
                        case "accept":
                            dest.Accept = value;
                            break;
                        case "expect":
                            dest.Expect = value;
                            break;
                        case "if-modified-since":
                            // Any suffix after ";" is cut off before the date is parsed.
                            int index = value.IndexOf(';');
                            if (index > 0)
                            {
                                value = value.Substring(0, index);
                            }
                            dest.IfModifiedSince = DateTime.Parse(value);
                            break;
                        case "referer":
                            dest.Referer = value;
                            break;
                        case "user-agent":
                            dest.UserAgent = value;
                            break;
                        case "content-type":
                            dest.ContentType = value;
                            break;
                        case "connection":
                            break; // restricted header
                        case "host":
                            break; // restricted header
                        case "transfer-encoding":
                            break; // restricted header
                        case "date":
                            break; // restricted header
                        // Range is dropped, so the backend is always asked for the whole content.
                        case "range":
                            break;
                        default:
                            dest.Headers.Add(key, value);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A header that fails to parse or set is logged and skipped, and copying
                    // continues with the next one.
                    Log.Error(string.Format("Cannot parse header '{0}' with value '{1}'", key, value), ex);
                }
            }
        }
    }
}
