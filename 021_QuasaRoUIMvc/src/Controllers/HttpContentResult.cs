/*
 * Serves one media item as an HTTP response for an MVC action. It handles conditional requests,
 * single byte ranges, redirects and cache headers. ExecuteResult first checks If-Modified-Since
 * and If-Unmodified-Since. It then checks If-Match and If-None-Match against an ETag built from
 * the content id and the modification time. Next it parses Range, honouring If-Range, and only
 * then calls ContentFunction with the first requested range. External content becomes a 302,
 * binary content is written with 200 or 206, and known exceptions are mapped to 404, 503, 416, a
 * logged disconnect, or otherwise 500.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Mvc;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.Collections;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Exceptions;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Configuration;
using HttpUtility = System.Web.HttpUtility;

namespace QuasaRo.UI.Mvc.Controllers
{
    /// <summary>
    /// Both properties must be set before execution; if either is null the result only sets status
    /// 404 and writes no body.
    /// </summary>
    public class HttpContentResult : ActionResult
    {

	    /// <summary>
	    /// Chunk size used when copying a non-buffered content stream to the response output.
	    /// </summary>
	    private const int BufferSize = 4096;
	    private static readonly char[] CommaSplitArray = { ',' };
	    private static readonly char[] DashSplitArray = { '-' };
	    /// <summary>
	    /// Date layouts accepted for If-Modified-Since, If-Unmodified-Since and If-Range: the RFC
	    /// 1123 pattern "r" plus the older RFC 850 and asctime layouts, all read as UTC.
	    /// </summary>
	    private static readonly string[] HttpDateFormats = { "r", "dddd, dd-MMM-yy HH':'mm':'ss 'GMT'", "ddd MMM d HH':'mm':'ss yyyy" };
	    private static readonly ILog Log = LogManager.GetLogger(typeof(HttpContentResult));

	    public DbMediaContentReference MediaContentReference { get; set; }

	    /// <summary>
	    /// Receives the reference and the first requested Range, or Range.All when there is no
	    /// usable Range header; returning null ends in 404.
	    /// </summary>
	    public Func<DbMediaContentReference, Range, MediaContent> ContentFunction { get; set; }

	    public override void ExecuteResult(ControllerContext context)
	    {
		    HttpRequestBase request = context.HttpContext.Request;
		    HttpResponseBase response = context.HttpContext.Response;

		    if (MediaContentReference == null || ContentFunction == null)
		    {
			    response.StatusCode = 404;
			    return;
		    }
		    try
		    {
			    DateTime httpLastModified;
			    // Date preconditions run only when both the modification date and the storage type
			    // are known; otherwise Last-Modified is the request time, so the ETag follows the
			    // clock too.
			    if (MediaContentReference.DateModified != null && MediaContentReference.MediaStorageTypeId != null)
			    {
				    DateTime universalModified = MediaContentReference.DateModified.Value.ToUniversalTime();
				    // Drops fractions of a second because HTTP dates carry none; e.g. 10:15:30.750
				    // becomes 10:15:30, so an If-Modified-Since of 10:15:30 compares equal and
				    // gives 304.
				    httpLastModified = new DateTime(universalModified.Year, universalModified.Month, universalModified.Day, universalModified.Hour, universalModified.Minute, universalModified.Second, DateTimeKind.Utc);
				    if (!ValidateModificationDate(request, response, httpLastModified))
					    return;
			    }
			    else
			    {
				    httpLastModified = DateTime.UtcNow;
			    }

			    // The ETag is computed before any content is loaded, so a 304 or 412 from
			    // ValidateEntityTag never calls ContentFunction.
			    string etag = GenerateEntityTag(MediaContentReference.MediaContentReferenceId, httpLastModified);
			    if (!ValidateEntityTag(request, response, etag))
				    return;

			    // Empty when there is no Range header or when If-Range does not match, in which
			    // case the full content is served.
			    RequestRange ranges = GetRanges(request, etag, httpLastModified);

			    // Two or more ranges stop here with 416, so everything below deals with at most
			    // one range.
			    if (!ValidateRanges(response, ranges))
				    return;

			    Range requestedRange = Range.All;
			    if (ranges.Ranges.Count > 0)
				    requestedRange = ranges.Ranges[0];

			    MediaContent content = ContentFunction(MediaContentReference, requestedRange);
			    if (content == null)
				    throw new ContentNotFoundException();
			    // A redirect is returned before ETag, Cache-Control or any other content header is
			    // added.
			    var externalMediaContent = content as ExternalMediaContent;
			    if (externalMediaContent != null)
			    {
				    response.StatusCode = 302;
				    response.AddHeader("Location", externalMediaContent.RedirectUrl);
				    return;
			    }
			    var binaryContent = content as BinaryHttpMediaContent;
			    if (binaryContent != null)
			    {
				    IMediaContentSource contentSource = binaryContent.ContentSource;
				    if (contentSource == null)
				    {
					    Log.Debug("Content is not found");
					    response.StatusCode = 404;
					    return;
				    }

				    response.AddHeader("Last-Modified", httpLastModified.ToString("r"));
				    response.AddHeader("ETag", $"\"{etag}\"");
				    response.AddHeader("Accept-Ranges", "bytes");

				    string contentType = binaryContent.ContentType;
				    // A null request URL yields an empty collection, so the format and download
				    // lookups below find nothing.
				    NameValueCollection queryStrings = request.Url != null ? HttpUtility.ParseQueryString(request.Url.Query) : new NameValueCollection();

				    string format = queryStrings["format"];
				    if (ranges.Ranges.Count > 0)
				    {
						// Some browsers will request one more byte than that available.
						// Simply detect this and return the last byte if that happens.
						ranges.FixIncorrectRange(contentSource.TotalLength);
						// The range is clamped only here because the real total length is known
						// only once the content source exists; an offset past the end throws
						// RangeNotSatisfiableException, answered below with 416.
						requestedRange = ranges.Ranges[0];
				    }
				    // With format=base64 the whole source is replaced by its Base64 text, so
				    // Content-Length below reports the encoded size and the type becomes
				    // text/plain.
				    if (string.Equals(format, "base64", StringComparison.CurrentCultureIgnoreCase))
				    {
					    contentSource = ConvertToBase64(contentSource);
					    contentType = "text/plain";
				    }

				    // Range.All covers both a request without ranges and an offset-0 range widened
				    // by FixIncorrectRange; either way the full body is sent with 200.
				    if (requestedRange == Range.All)
				    {
					    response.AddHeader("Content-Length", contentSource.Length.ToString());
					    response.StatusCode = 200;
					    if (request.HttpMethod.Equals("HEAD"))
						    return;
				    }
				    else
				    {
					    string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
					    // The length comes from the parsed range, not the source; e.g. bytes=-500
					    // counts 500 bytes and bytes=100- on 1000 bytes counts 900.
					    long contentLength = ranges.GetContentLength(boundary, contentSource.TotalLength);
					    response.AddHeader("Content-Length", contentLength.ToString());
					    if (ranges.MultipartRequest)
					    {
						    throw new NotSupportedException("Multi range requests are not supported");
					    }
					    else
					    {
						    // Uses the offset and length the source reports; e.g. Offset 100,
						    // Length 50, TotalLength 1000 gives "bytes 100-149/1000".
						    response.AddHeader("Content-Range", $"bytes {contentSource.Offset}-{contentSource.Offset + contentSource.Length - 1}/{contentSource.TotalLength}");
						    response.StatusCode = 206;
						    if (request.HttpMethod.Equals("HEAD"))
						    {
							    return;
						    }
					    }
				    }

					// Try to set this header as early as possible
					response.ContentType = contentType;

					// The cache control is handled here rather than by the cache control module in web.config,
					// which does not set the cache control to "no-cache" for HTTPS connections.
					response.Headers.Remove("Cache-Control");

					// A timeout set on the content overrides the application-wide media expiry.
					TimeSpan mediaExpire = binaryContent.CacheTimeout ?? ApplicationSettings.Instance.MediaExpire;
				    string clientExpire = Rfc822DateTimeUtil.ToString(DateTime.Now.Add(mediaExpire).ToUniversalTime());
					response.AddHeader("Expires", clientExpire);
				    Log.Verbose("Expires = " + clientExpire);

				    // The default is public; public or private gets a max-age of the expiry in
				    // seconds, e.g. one hour gives "public,max-age=3600", while any other value is
				    // sent unchanged without max-age.
				    string cacheControl = binaryContent.CacheControl ?? "public";
				    if (string.Equals(cacheControl, "public", StringComparison.CurrentCultureIgnoreCase) ||
					    string.Equals(cacheControl, "private", StringComparison.CurrentCultureIgnoreCase))
				    {
					    response.AddHeader("Cache-Control", $"{cacheControl},max-age={mediaExpire.TotalSeconds}");
					    Log.Verbose($"Max-Age = {mediaExpire.TotalSeconds}");
				    }
				    else
				    {
					    response.AddHeader("Cache-Control", cacheControl);
				    }

				    // A download query parameter or the content's own Download flag selects the
				    // attachment form.
				    string contentDisposition = CalculateContentDisposition(binaryContent, queryStrings);
				    response.AddHeader("Content-Disposition", contentDisposition);
				    
					// Buffered sources are written in one call; others are copied in BufferSize
					// chunks until Read returns 0, and the stream is disposed afterwards.
					var bufferedMediaContentSource = contentSource as BufferedMediaContentSource;
					if (bufferedMediaContentSource != null)
					{
						byte[] buffer = bufferedMediaContentSource.GetBytes();
						response.OutputStream.Write(buffer, 0, buffer.Length);
					}
					else
					{
						using (var readStream = contentSource.GetStream())
						{
							var buffer = new byte[BufferSize];
							while (true)
							{
								int bytesRead = readStream.Read(buffer, 0, BufferSize);
								if (bytesRead == 0)
									break;
								response.OutputStream.Write(buffer, 0, bytesRead);
							}
						}
					}

					return;
			    }
			    // Content that is neither a redirect nor binary is logged and answered with 404,
			    // with the type name as status description.
			    string message = string.Format("Unknown MediaContent of type {0}", content.GetType());
			    Log.Error(message);
			    response.StatusCode = 404;
			    response.StatusDescription = message;
		    }
			catch (ContentNotFoundException ex)
			{
				Log.Warn($"{request.Url}", ex);
				response.StatusCode = 404;
			}
		    catch (TemporaryConversionException ex)
		    {
				if (ex is TemporaryProgressConversionException)
				{
					// Progress is a fraction scaled to a whole percentage and rounded down; e.g.
					// 0.457 gives X-Progress-Percent 45.
					response.AddHeader("X-Progress-Percent", $"{Math.Floor(((TemporaryProgressConversionException) ex).Progress * 100):0}");
				}
				else if (ex is ConversionLimitReachedException)
				{
					if (!string.IsNullOrEmpty(((ConversionLimitReachedException)ex).MoreInformationUrl))
					{
						response.AddHeader("X-More-Information", ((ConversionLimitReachedException)ex).MoreInformationUrl);
					}
				}
				// Every conversion exception reports its type and message in headers and ends in
				// 503; Retry-After is sent only when RetryAfter is zero or more.
				response.AddHeader("X-Exception-Type", ex.GetType().Name);
				response.AddHeader("X-Exception-Message", ex.Message);
				if (ex.RetryAfter >= 0)
					response.AddHeader("Retry-After", ex.RetryAfter.ToString());
				response.StatusCode = 503;
		    }
		    catch (RangeNotSatisfiableException ex)
		    {
			    Log.Warn($"{ex.Message}:{request.Url} Range:{ex.RequestedOffset}/{ex.RequestedLength} => */{ex.ValidLength}");
			    response.StatusCode = 416;
			    response.StatusDescription = ex.Message;
			    response.AddHeader("Content-Range", $"*/{ex.ValidLength}");
		    }
			catch (HttpException exception) when (exception.Message.Contains("0x800704CD") || exception.Message.Contains("0x800703E3"))
			{
				// 0x800704CD - The connection was aborted by the local system
				// The remote host closed the connection. 
				Log.Debug(exception.Message);
			}
			catch (Exception ex)
		    {
			    Log.Error("WriteContentToResponse, Id:'" + (MediaContentReference == null ? "null" : MediaContentReference.MediaContentReferenceId) + "'.", ex);
			    // Once headers have been written the status line can no longer change, so the 500
			    // is set only before that point.
			    if (!response.HeadersWritten)
			    {
				    response.StatusCode = 500;
				    response.StatusDescription = "Internal server error";
			    }
		    }
	    }

		public static string CalculateContentDisposition(BinaryHttpMediaContent binaryContent, NameValueCollection queryStringParameters)
		{
			// A null query collection counts as no download parameter.
			return QuasaRo.UI.Mvc.Lib.Web.Http.HttpUtility.GenerateContentDispositionValue((queryStringParameters?.GetBool("download") ?? false) || binaryContent.Download, binaryContent.Name);
		}

		private static IMediaContentSource ConvertToBase64(IMediaContentSource contentSource)
		{
			// Reads the whole source into memory; InsertLineBreaks wraps the Base64 text every 76
			// characters.
			string str = Convert.ToBase64String(contentSource.GetBytes(), Base64FormattingOptions.InsertLineBreaks);
			return new BufferedMediaContentSource(Encoding.ASCII.GetBytes(str));
		}


		protected virtual string GenerateEntityTag(string id, DateTime lastModifiedDate)
		{
			// Hashes "id|date" with MD5 and Base64-encodes the 16-byte digest; the date uses the
			// current culture's default format, so equal inputs on one server give equal tags.
			byte[] encodedValue = Encoding.ASCII.GetBytes($"{id}|{lastModifiedDate}");
			var cryptoProvider = new MD5CryptoServiceProvider();
			return Convert.ToBase64String(cryptoProvider.ComputeHash(encodedValue));
		}
		/// <summary>
		/// If-Range defaults to the current ETag, so without that header any Range applies; with
		/// it, a non-matching tag or a date earlier than the modification time drops all ranges.
		/// </summary>
		private RequestRange GetRanges(HttpRequestBase request, string entityTag, DateTime httpModificationDate)
		{
			var ranges = new RequestRange();
			string rangeValue = GetHeader(request, "Range");
			string ifRangeValue = GetHeader(request, "If-Range", entityTag);

			bool ifRangeIsDate = DateTime.TryParseExact(ifRangeValue, HttpDateFormats, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime ifRangeTime);
			if (string.IsNullOrEmpty(rangeValue) || (!ifRangeIsDate && ifRangeValue != entityTag || ifRangeIsDate && httpModificationDate > ifRangeTime))
			{
				return ranges;
			}
			// "a-b" gives offset a and length b-a+1 (0-499 is 500 bytes); "a-" gives offset a with
			// length 0, meaning to the end; "-n" becomes offset -n with length 0, a suffix.
			string[] requestedRanges = rangeValue.Replace("bytes=", string.Empty).Split(CommaSplitArray);
			foreach (string range in requestedRanges)
			{
				long startByte;
				long? endByte = null;
				string[] rangeSpecifiers = range.Split(DashSplitArray);
				// A spec without a dash, or with a non-numeric bound, throws here and is answered
				// by the general catch with 500.
				if (!string.IsNullOrEmpty(rangeSpecifiers[1]))
					endByte = long.Parse(rangeSpecifiers[1]);

				if (!string.IsNullOrEmpty(rangeSpecifiers[0]))
					startByte = long.Parse(rangeSpecifiers[0]);
				else
				{
					// A spec that is only "-" has no bound at all and is rejected as 416.
					if (endByte == null)
						throw new RangeNotSatisfiableException("Range " + range + " is not satisfiable. Missing both start and end");
					startByte = -endByte.Value;
					endByte = null;
				}
				long length = 0;
				if (startByte >= 0 && endByte != null)
				{
					length = endByte.Value - startByte + 1;
				}
				ranges.AddRange(startByte, length);
			}
			return ranges;
		}

		/// <summary>
		/// Sets 304 when the content is not newer than If-Modified-Since, or 412 when it is newer
		/// than If-Unmodified-Since or its Unless-Modified-Since alternative; unparsable dates are
		/// ignored.
		/// </summary>
		private bool ValidateModificationDate(HttpRequestBase request, HttpResponseBase response, DateTime httpModificationDate)
		{
			string ifModifiedSince = GetHeader(request, "If-Modified-Since");
			if (!string.IsNullOrEmpty(ifModifiedSince) && DateTime.TryParseExact(ifModifiedSince, HttpDateFormats, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime ifModifiedSinceTime) && httpModificationDate <= ifModifiedSinceTime)
			{
				response.Headers.Set("Last-Modified", httpModificationDate.ToString("r"));
				response.StatusCode = 304;
				return false;
			}
			string ifUnmodifiedSince = GetHeader(request, "If-Unmodified-Since", GetHeader(request, "Unless-Modified-Since"));
			if (!string.IsNullOrEmpty(ifUnmodifiedSince) && DateTime.TryParseExact(ifUnmodifiedSince, HttpDateFormats, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime ifUnmodifiedSinceTime) && httpModificationDate > ifUnmodifiedSinceTime)
			{
				response.StatusCode = 412;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Zero or one range passes; two or more set 416 and stop the response.
		/// </summary>
		private bool ValidateRanges(HttpResponseBase response, RequestRange ranges)
		{
			if (ranges == null || !ranges.RangeRequest)
			{
				return true;
			}
			if (ranges.MultipartRequest)
			{
				response.StatusCode = 416;
				response.StatusDescription = "Multipart range is not supported";
				return false;
			}
			return true;
		}

		/// <summary>
		/// If-Match gives 412 unless it is "*" or lists the ETag; If-None-Match "*" always gives
		/// 412, and a listed ETag gives 304 with the ETag header. Lists are split on commas after
		/// GetHeader strips quotes.
		/// </summary>
		private bool ValidateEntityTag(HttpRequestBase request, HttpResponseBase response, string entityTag)
		{
			string ifMatchEtags = GetHeader(request, "If-Match");
			if (!string.IsNullOrEmpty(ifMatchEtags) && ifMatchEtags != "*")
			{
				string[] entityTags = ifMatchEtags.Split(CommaSplitArray);
				int i;
				for (i = 0; i < entityTags.Length; i++)
				{
					if (entityTag == entityTags[i]) break;
				}
				if (i >= entityTags.Length)
				{
					response.StatusCode = 412;
					return false;
				}
			}
			string ifNoneMatchEtags = GetHeader(request, "If-None-Match");
			if (!string.IsNullOrEmpty(ifNoneMatchEtags))
			{
				if (ifNoneMatchEtags == "*")
				{
					response.StatusCode = 412;
					return false;
				}
				string[] etags = ifNoneMatchEtags.Split(CommaSplitArray);
				foreach (string etag in etags)
				{
					if (entityTag == etag)
					{
						response.AddHeader("ETag", "\"" + etag + "\"");
						response.StatusCode = 304;
						return false;
					}
				}
			}
			return true;
		}

		private string GetHeader(HttpRequestBase request, string header, string defaultValue = "")
		{
			// Every double quote is removed, so quoted ETags compare equal to the bare tag; a
			// missing or empty header yields defaultValue.
			string value = request.Headers[header];
			if (!string.IsNullOrEmpty(value))
			{
				// Remove quotes, if any
				return value.Replace("\"", string.Empty);
			}
			return defaultValue;
		}

		/// <summary>
		/// Parsed byte ranges in request order; a negative offset marks a suffix range and a length
		/// of 0 means up to the end.
		/// </summary>
		private class RequestRange
		{
			public IList<QuasaRo.Common.Lib.Web.Range> Ranges { get; } = new List<Range>();

			public bool RangeRequest
			{
				get { return Ranges.Count > 0; }
			}

			public bool MultipartRequest
			{
				get { return Ranges.Count > 1; }
			}

			public void AddRange(long offset, long length)
			{
				Ranges.Add(new Range(offset, length));
			}

			// When a range of informations are not available (some web clients does this when requesting videoes from the browser)
			// we set the range request to be all or the length that is available.
			public void FixIncorrectRange(long contentTotalLength)
			{
				// With total 1000: offset 1000 or more throws; 0-1000 becomes Range.All; 900-1099
				// becomes offset 900, length 100. Suffix and open-ended ranges pass unchanged.
				for (int i = 0; i < Ranges.Count; i++)
				{
					Range range = Ranges[i];
					if (range.Offset >= contentTotalLength)
					{
						throw new RangeNotSatisfiableException(string.Format("Range {0}-{1} is not satisfiable. Offset is greater than total length", range.Offset, range.Offset + range.Length - 1));
					}

					if (range.Offset + range.Length > contentTotalLength)
					{
						if (range.Offset == 0)
						{
							Ranges[i] = Range.All;
						}
						else
						{
							Ranges[i] = new Range(range.Offset, contentTotalLength - range.Offset);
						}
					}
				}
			}

			public long GetContentLength(string boundary, long totalLength)
			{
				long length = 0;
				foreach (Range range in Ranges)
				{
					// A suffix counts its size, length 0 counts from the offset to the end,
					// otherwise the stated length; e.g. bytes=200- on 1000 bytes gives 800.
					long startByte = range.Offset;
					if (startByte < 0)
						length += -startByte;
					else if (range.Length == 0)
						length += totalLength - startByte;
					else
						length += range.Length;
					if (MultipartRequest)
						throw new NotSupportedException("MultipartRequests is not supported");
				}

				if (MultipartRequest)
					throw new NotSupportedException("MultipartRequests is not supported");
				return length;
			}
		}
	}
}
