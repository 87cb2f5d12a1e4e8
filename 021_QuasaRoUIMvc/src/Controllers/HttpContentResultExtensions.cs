/*
 * Turns a media content reference into an HTTP response for serving binary media.
 * WriteResponseHeadersAndGetContent first answers 404 or 304 where it can, then passes the parsed
 * Range header to a caller-supplied function to get the content. For binary content it writes the
 * content, caching, range and disposition headers and returns the content so the caller can write
 * the body. External content becomes a redirect, and other outcomes set an error status and return
 * null.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Web;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.Logging;
using QuasaRo.Common.Lib.Collections;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Configuration;

namespace QuasaRo.UI.Mvc.Controllers
{
    public static class HttpContentResultExtensions
    {
        /// <summary>
        /// StatusDescription is changed only when a message is given, so a null message leaves
        /// whatever description the response already had.
        /// </summary>
        public static void SetStatusAsNotFound(this HttpContentResult response, string message = null)
        {
            response.StatusCode = HttpStatusCode.NotFound;
            if (message != null)
            response.StatusDescription = message;
            
        }

        public static void SetStatusAsNotModified(this HttpContentResult response)
        {
            response.StatusCode = HttpStatusCode.NotModified;

        }

        public static void SetStatusAsInternalServerError(this HttpContentResult response, string message = null)
        {
            response.StatusCode = HttpStatusCode.InternalServerError;
            response.StatusDescription = message ?? "Internal Server Error";
        }


        /// <summary>
        /// A non-null result means binary content whose headers are all written. Every other path
        /// returns null with the status already set on the response, so the caller must not write a
        /// body then.
        /// </summary>
        public static BinaryHttpMediaContent WriteResponseHeadersAndGetContent(
            this HttpContentResult response,
            DbMediaContentReference reference,
            Func<DbMediaContentReference, Range, MediaContent> contentFunction,
            HttpRequestBase request,
            ILog log)
        {
            try
            {
                if (reference == null || string.IsNullOrEmpty(reference.MediaContentReferenceId))
                {
                    log.Debug("Reference is null");
                    SetStatusAsNotFound(response);
                    return null;
                }

                log.Verbose("WriteResponseHeadersAndGetContent for "+reference.MediaContentReferenceId);

                DateTime? ifModifiedSince = request.IfModifiedSince();
                // The 304 check runs only when all of these hold: the client sent
                // If-Modified-Since, the reference has a storage type and a modification date, and
                // the client time lies in the past. A local-kind client time is converted to UTC
                // first so both sides compare in UTC.
                if (ifModifiedSince != null && reference.MediaStorageTypeId != null)
                {
                    if (reference.DateModified != null)
                    {
                        var ims = ifModifiedSince.Value;
                        if (ims.Kind == DateTimeKind.Local)
                        {
                            ims = ims.ToUniversalTime();
                        }


                        if (ims < DateTime.Now.ToUniversalTime())
                        {
                            // diff is how many seconds the stored item is newer than the client's
                            // copy, and anything under one second counts as unchanged. With
                            // If-Modified-Since 12:00:00 and DateModified 11:59:30, diff is -30
                            // and 304 is sent. With DateModified 12:00:05, diff is 5 and the
                            // content is served.
                            var diff = reference.DateModified.Value.ToUniversalTime().Subtract(ims).TotalSeconds;
                            if (diff < 1)
                            {
                                response.SetStatusAsNotModified();
                                return null;
                            }
                        }
                    }
                }

                // The parsed range goes with the reference to the content function, which decides
                // what slice to return. Content-Range below describes the source that comes back.
                Range headerRangeValue = Range.Parse(request.Headers["Range"]);

                MediaContent mediaContent = contentFunction.Invoke(reference, headerRangeValue);
                if (mediaContent == null)
                {
                    log.Debug("Content is not found");
                    response.SetStatusAsNotFound();
                    return null;
                }

                var binaryContent =  mediaContent as BinaryHttpMediaContent;
                if (binaryContent != null)
                {
                    var source = binaryContent.ContentSource;
                    response.AddHeader("Content-Type", mediaContent.ContentType);
                    // The ETag prefers the content's own tag and then the reference id. The last
                    // fallback is a new GUID, which differs on every response.
                    response.AddHeader("ETag", string.Format("\"{0}\"",
                                binaryContent.ETag ?? binaryContent.MediaContentReferenceId ?? Guid.NewGuid().ToString())
                            );
                    response.AddHeader("Last-Modified",
                        Rfc822DateTimeUtil.ToString(binaryContent.LastModified.ToUniversalTime()));

                    response.AddHeader("Accept-Ranges", "bytes");
                    // Offset 100, Length 50 and TotalLength 1000 give "bytes 100-149/1000". A
                    // negative total is written as "*".
                    if (source.Offset > 0 || source.Length != source.TotalLength)
                    {
                        response.AddHeader("Content-Range", "bytes " + source.Offset + "-" + (source.Offset + source.Length - 1) + "/" + (source.TotalLength >= 0 ? source.TotalLength.ToString(System.Globalization.CultureInfo.InvariantCulture) : "*"));
                    }

                    // The content's CacheTimeout wins over the application-wide MediaExpire.
                    // Expires and max-age use the same span, so a one-hour timeout gives
                    // max-age=3600 and an Expires one hour ahead.
                    var cacheTimeout = binaryContent.CacheTimeout ?? ApplicationSettings.Instance.MediaExpire;

                    DateTime maxExpire = DateTime.Now.Add(cacheTimeout);
                    String maxExpireHeader = Rfc822DateTimeUtil.ToString(maxExpire.ToUniversalTime());
                    response.AddHeader("Expires", maxExpireHeader);
                    log.Verbose("Expires = "+maxExpireHeader);

                    var cacheControl = binaryContent.CacheControl ?? "public";
                    // Only "public" and "private" get a max-age appended; any other value is sent
                    // unchanged.
                    if (string.Equals(cacheControl, "public", StringComparison.CurrentCultureIgnoreCase) ||
                        string.Equals(cacheControl, "private", StringComparison.CurrentCultureIgnoreCase))
                    {
                        response.AddHeader("Cache-Control", cacheControl + ",max-age=" + cacheTimeout.TotalSeconds);
                        log.Verbose("Max-Age = "+cacheTimeout.TotalSeconds);
                    }
                    else
                    {
                        response.AddHeader("Cache-Control", cacheControl);
                    }

                    var queryStringParameters = request.Url != null ? HttpUtility.ParseQueryString(request.Url.Query) : new NameValueCollection();

                    SetContentDisposition(response, binaryContent, queryStringParameters);

                    if (string.Equals(queryStringParameters["format"], "base64", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // The base64 swap happens after the headers that read the original
                        // content. Content-Length below is taken from the swapped source, so it
                        // matches the encoded length.
                        binaryContent = ConvertToBase64(binaryContent);
                        response.ContentType = "text/plain";
                    }


                    response.AddHeader("Content-Length", binaryContent.ContentSource.Length.ToString());
                    return binaryContent;
                }

                var externalContent = mediaContent as ExternalMediaContent;
                if (externalContent != null)
                {
                    response.StatusCode = HttpStatusCode.Found;
                    response.AddHeader("Location", externalContent.RedirectUrl);
                    return null;
                }

                var errorMessage = "Unknown MediaContent of type " + mediaContent.GetType();
                log.Error(errorMessage);
                response.SetStatusAsNotFound(errorMessage);
            }
            catch (TemporaryConversionException)
            {
                // A conversion still in progress becomes 503 with a Retry-After of five seconds.
                response.AddHeader("Retry-After", "5");
                response.StatusCode = HttpStatusCode.ServiceUnavailable;
            }
            catch (Exception ex)
            {
                // Any other failure is logged with the reference id, or "null", and becomes 500.
                // Nothing is rethrown.
                log.Error(string.Format("Error WriteContentToResponse, Id:'{0}'. {1}", reference == null ? "null" : reference.MediaContentReferenceId, ex.Message), ex);

                response.SetStatusAsInternalServerError("Internal server error");
            }
            return null;
        }

        internal static void SetContentDisposition(HttpContentResult response, BinaryHttpMediaContent binaryContent, NameValueCollection queryStringParameters)
        {
            // The name is URL-encoded and "+" is replaced, so "my file.png" becomes
            // "my%20file.png". A null name gives "unknown.file".
            var encoded = (HttpUtility.UrlEncode(binaryContent.Name) ?? "unknown.file").Replace("+", "%20");
            var forceDownload = queryStringParameters != null && queryStringParameters.GetBool("download");
            string disposition = "inline";
            // Either the download query flag or the content's Download property switches the
            // disposition from inline to attachment.
            if (forceDownload || binaryContent.Download)
            {
                disposition = "attachment";
            }

            response.AddHeader("Content-Disposition", String.Format("{0}; filename=\"{1}\"", disposition, encoded));
        }

        private static BinaryHttpMediaContent ConvertToBase64(BinaryHttpMediaContent binaryContent)
        {
            // The whole source is read into memory, Base64-encoded with line breaks and stored as
            // ASCII bytes. The new object carries only ContentSource, so the original's Name, ETag
            // and other properties are not kept.
            var base64 = Convert.ToBase64String(binaryContent.ContentSource.GetBytes(), Base64FormattingOptions.InsertLineBreaks);
            var buffer = System.Text.Encoding.ASCII.GetBytes(base64);
            return new BinaryHttpMediaContent()
            {
                ContentSource = new BufferedMediaContentSource(buffer)
            };
        }



    }
}
