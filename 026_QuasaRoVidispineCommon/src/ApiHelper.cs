/*
 * Wraps the Vidispine REST API, rooted at Config.BaseUrl plus "API/", in synchronous
 * HttpWebRequest calls that carry a NetworkCredential built from the configured username and
 * password. Every verb helper ends up in RestCall, which encodes the query string and checks the
 * body size, and then in InnerRestCall. InnerRestCall sends the request, reads the whole response
 * as one string, and turns a WebException into VidispineApiException, or into
 * VidispineNotFoundApiException for a 404. The typed overloads pass that string through
 * DeserializeObject, which uses one shared settings object. The instance builds the version
 * document, the credentials and the shape-tag presets once, on first use, and reuses them after
 * that.
 */
using QuasaRo.Common;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Vidispine.Common.Configuration;
using QuasaRo.Vidispine.Common.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using MediaType = System.Net.Mime.MediaTypeNames;
using VirtualPathUtility = QuasaRo.Common.Lib.Web.VirtualPathUtility;

namespace QuasaRo.Vidispine.Common
{
    public class ApiHelper : IApiHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ApiHelper));
        /// <summary>
        /// Every serialize and deserialize call here uses these settings. Members without an
        /// explicit name are camel-cased. When serializing, members that are null or at their
        /// default (0, false) are left out, so a search value with Minimum unset sends no "minimum"
        /// key.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore
        };

        /// <summary>
        /// Filled by a GET of "version" the first time Version is read; later reads reuse that
        /// document.
        /// </summary>
        private readonly Lazy<VersionDocument> _lazyVersion;
        private NetworkCredential _apiCredentials;
        private readonly Lazy<IList<TranscodePresetDocument>> _lazyCurrentShapePresets;

        public VersionDocument Version { get { return _lazyVersion.Value; } }
        /// <summary>
        /// The credential is built on the first request rather than in the constructor. A blank
        /// username or password therefore only raises ConfigurationErrorsException when the first
        /// call is made. Once built, the same credential is used for every request.
        /// </summary>
        private NetworkCredential ApiCredentials
        {
            get
            {
                if (_apiCredentials == null)
                {
                    var username = Config.Username;
                    if (string.IsNullOrWhiteSpace(username)) throw new ConfigurationErrorsException("Vidispine configuration for username is missing.");
                    var password = Config.Password;
                    if (string.IsNullOrWhiteSpace(password)) throw new ConfigurationErrorsException("Vidispine configuration for password is missing.");
                    _apiCredentials = new NetworkCredential(username, password);
                }

                return _apiCredentials;
            }
        }
        public VidispineConfig Config { get; }

        private IEnumerable<TranscodePresetDocument> CurrentShapePresets { get { return _lazyCurrentShapePresets.Value; } }

        /// <summary>
        /// Only BaseUrl is checked here, and no network call is made. Requests start when Version,
        /// a preset lookup or one of the verb methods is first used.
        /// </summary>
        public ApiHelper(VidispineConfig config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            Config = config;

            if (string.IsNullOrWhiteSpace(Config.BaseUrl)) throw new ArgumentException("Vidispine configuration for BaseUrl is missing.", nameof(config));
            _lazyVersion = new Lazy<VersionDocument>(() => Get<VersionDocument>("version"));
            // Lists every shape-tag URI and then GETs each one, so N tags cost N+1 requests on
            // first use. A preset with a blank name takes its identifier from the URI list as its
            // name. Lazy<T> in its default mode caches an exception thrown by this factory, so a
            // failed first load is rethrown on every later access.
            _lazyCurrentShapePresets = new Lazy<IList<TranscodePresetDocument>>(() =>
            {
                var shapes = new List<TranscodePresetDocument>();

                foreach (var uuid in Get<URIListDocument>("shape-tag").Uri)
                {
                    var shape = Get<TranscodePresetDocument>("shape-tag/" + uuid);
                    if (string.IsNullOrWhiteSpace(shape.Name)) shape.Name = uuid;
                    shapes.Add(shape);
                }

                return shapes;
            });
        }

        public static string SerializeObject(object o, bool prettyPrint = false)
        {
            return prettyPrint ? JsonConvert.SerializeObject(o, Formatting.Indented, Settings) : JsonConvert.SerializeObject(o, Settings);
        }

        /// <summary>
        /// Compares each preset's Format with the subtype from ContentTypeUtil.GetSubType, ignoring
        /// case under the current culture, and returns the matching names in preset order. No match
        /// gives an empty list, not null. The first call triggers the preset load set up in the
        /// constructor.
        /// </summary>
        public IList<string> FindMatchingShapePresets(string mimeType)
        {
            var shapePresets = new List<string>();

            var subtype = ContentTypeUtil.GetSubType(mimeType);
            foreach (var shapePreset in CurrentShapePresets)
            {
                if (string.Equals(shapePreset.Format, subtype, StringComparison.CurrentCultureIgnoreCase)) shapePresets.Add(shapePreset.Name);
            }

            return shapePresets;
        }

        /// <summary>
        /// Unlike the generic overload, this one lets Json.NET exceptions pass through unwrapped.
        /// </summary>
        public static object DeserializeObject(string json, Type type)
        {
            return JsonConvert.DeserializeObject(json, type, Settings);
        }
        /// <summary>
        /// Any failure is rethrown as QuasaRoException. Its message holds the parser's message
        /// followed by the complete JSON text, which can be large.
        /// </summary>
        public static T DeserializeObject<T>(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json, Settings);
            }
            catch (Exception ex)
            {
                throw new QuasaRoException("Failed to deserialize json:" + ex.Message + Environment.NewLine + json, ex);
            }
        }

        public T Get<T>(string restSegments, NameValueCollection queryParameters = null, string acceptType = "application/json", string contentType = "application/json")
            where T : DocumentBase
        {
            return DeserializeObject<T>(Get(restSegments, queryParameters, acceptType, contentType));
        }
        public string Get(string restSegments, NameValueCollection queryParameters = null, string acceptType = "application/json", string contentType = "application/json")
        {
            Log.Verbose($"GET {restSegments}");
            var res = RestCall("GET", restSegments, queryParameters, acceptType, contentType);
            // Only the first 30000 characters are logged: a 45000-character response logs
            // characters 0 to 29999, while a 100-character response is logged whole.
            Log.Verbose($"GET result: {res.Substring(0, Math.Min(res.Length, 30000))}");
            return res;
        }

        public T Put<T>(string restSegments, NameValueCollection queryParameters = null, object content = null, string acceptType = "application/json", string contentType = "application/json")
            where T : DocumentBase
        {
            return DeserializeObject<T>(Put(restSegments, queryParameters, content, acceptType, contentType));
        }
        public string Put(string restSegments, NameValueCollection queryParameters = null, object content = null, string acceptType = "application/json", string contentType = "application/json")
        {
            // Logged at Debug, while the other verbs log at Verbose.
            Log.Debug($"PUT {restSegments}");
            return RestCallWithContent("PUT", restSegments, queryParameters, acceptType, contentType, content);
        }

        /// <summary>
        /// The parameter order differs from Get and Put: contentType comes before acceptType. The
        /// content type also defaults to application/octet-stream, so a JSON body needs
        /// "application/json" passed explicitly, as CreateResource does.
        /// </summary>
        public T Post<T>(string restSegments, NameValueCollection queryParameters = null, object content = null, string contentType = MediaType.Application.Octet, string acceptType = "application/json", IDictionary<string, string> headers = null)
            where T : DocumentBase
        {
            return DeserializeObject<T>(Post(restSegments, queryParameters, content, contentType, acceptType, headers));
        }
        public string Post(string restSegments, NameValueCollection queryParameters = null, object content = null, string contentType = MediaType.Application.Octet, string acceptType = "application/json", IDictionary<string, string> headers = null)
        {
            Log.Verbose($"POST {restSegments}");
            return RestCallWithContent("POST", restSegments, queryParameters, acceptType, contentType, content, headers);
        }

        public T Delete<T>(string restSegments, NameValueCollection queryParameters = null, string acceptType = "application/json", string contentType = "*/*")
            where T : DocumentBase
        {
            return (T)Delete(restSegments, queryParameters, acceptType, contentType, typeof(T));
        }
        public void Delete(string restSegments, NameValueCollection queryParameters = null, string acceptType = "application/json", string contentType = "*/*")
        {
            Delete(restSegments, queryParameters, acceptType, contentType, null);
        }
        /// <summary>
        /// Returns null for an empty response or a not-found. It returns the deserialized object
        /// when returnType is given, and the raw string otherwise.
        /// </summary>
        private object Delete(string restSegments, NameValueCollection queryParameters, string acceptType, string contentType, Type returnType)
        {
            Log.Verbose($"DELETE {restSegments}");
            try
            {
                // RestCall goes through InnerRestCall, which catches the WebException and throws
                // VidispineApiException instead. That exception is caught below.
                var res = RestCall("DELETE", restSegments, queryParameters, acceptType, contentType);
                if (string.IsNullOrEmpty(res)) return null;
                if (returnType != null) return DeserializeObject(res, returnType);
                return res;
            }
            catch (VidispineNotFoundApiException)
            {
                Log.Verbose($"Vidispine DELETE ({restSegments}) was not found, already deleted.");
                return null;
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                if (response?.StatusCode == HttpStatusCode.NotFound) Log.Verbose($"Vidispine DELETE ({restSegments}) was not found, already deleted.");
                return null;
            }
        }

        /// <summary>
        /// Decides how content becomes the body. Null or a Stream goes to RestCall unchanged, a
        /// string is sent verbatim, and any other object is serialized to JSON with the shared
        /// settings. Text is written into a MemoryStream through a StreamWriter with its default
        /// UTF-8 encoding.
        /// </summary>
        public string RestCallWithContent(string httpMethod, string restSegments, NameValueCollection queryParameters, string acceptType, string contentType, object content, IDictionary<string, string> headers = null)
        {
            var streamContent = content as Stream;

            if (content == null || streamContent != null)
                return RestCall(httpMethod, restSegments, queryParameters, acceptType, contentType, streamContent, headers);

            var text = (content as string) ?? SerializeObject(content);
            using (var ms = new MemoryStream())
            {
                using (var writer = new StreamWriter(ms))
                {
                    writer.Write(text);
                    writer.Flush();
                    // Rewinds after writing, so the stream is read from its first byte when it is
                    // sent.
                    ms.Position = 0;
                    return RestCall(httpMethod, restSegments, queryParameters, acceptType, contentType, ms, headers);
                }
            }
        }
        /// <summary>
        /// Upper-cases the method, encodes the query parameters and checks the body size before
        /// handing off to InnerRestCall.
        /// </summary>
        public string RestCall(string httpMethod, string restSegments, NameValueCollection queryParameters, string acceptType, string contentType, Stream requestStream = null, IDictionary<string, string> headers = null)
        {
            httpMethod = httpMethod.ToUpper();

            var queryParameterString = string.Empty;
            if (queryParameters != null)
            {
                // The collection from ParseQueryString URL-encodes names and values in its
                // ToString. For example, tag=original and methodMetadata=contentDisposition=x
                // become "?tag=original&methodMetadata=contentDisposition%3dx". A key holding
                // several values is read back as one comma-joined string, so "a" with 1 and 2 is
                // sent as a=1%2c2. A non-null but empty collection still adds a bare "?".
                var nameValueCollection = HttpUtility.ParseQueryString(string.Empty);
                foreach (var key in queryParameters.Keys)
                {
                    nameValueCollection[key.ToString()] = queryParameters[key.ToString()];
                }
                queryParameterString = "?" + nameValueCollection;
            }

            // Length is read here, so the body stream must support it. A body longer than
            // Config.MaxContentLength is rejected with a plain Exception before any connection is
            // opened.
            if (requestStream != null && requestStream.Length > Config.MaxContentLength)
                throw new Exception(string.Format("ContentLength is too large! ({0})", requestStream.Length));

            return InnerRestCall(httpMethod, restSegments, queryParameterString, acceptType, contentType, requestStream, headers);
        }

        /// <summary>
        /// Builds the absolute URL, sends the request with the cached credentials, and returns the
        /// whole response body as one string. Failures leave only through the exceptions thrown in
        /// the catch block.
        /// </summary>
        private string InnerRestCall(string httpMethod, string restSegments, string queryParameterString, string acceptType, string contentType, Stream requestStream = null, IDictionary<string, string> headers = null)
        {
            // Segments are appended after "API/", so "item/VX-1/uri" targets API/item/VX-1/uri
            // under the configured base URL, followed by the encoded query string.
            var absolutePath = VirtualPathUtility.AppendTrailingSlash(Config.BaseUrl) + "API/" + restSegments + queryParameterString;
            var request = (HttpWebRequest)WebRequest.Create(absolutePath);
            request.ContentType = contentType;
            request.Method = httpMethod;
            request.Credentials = ApiCredentials;
            // With PreAuthenticate, later requests to the same path send the credentials up front
            // instead of waiting for a challenge.
            request.PreAuthenticate = true;
            request.Accept = acceptType;
            // 600000 ms, which is a ten-minute wait for the response.
            request.Timeout = 600000;

            if (headers != null && headers.Any())
            {
                foreach (var key in headers.Keys)
                {
                    // Headers.Add throws for restricted headers such as Content-Type or Accept;
                    // those must be set through the request properties above.
                    request.Headers.Add(key, headers[key]);
                }
            }
            if (requestStream != null)
            {
                // ContentLength has to be set before GetRequestStream is called, and it is taken
                // from the stream's total Length.
                request.ContentLength = requestStream.Length;
                using (var requestStreamWriter = request.GetRequestStream())
                {
                    var bytes = requestStream.ReadAll();
                    requestStreamWriter.Write(bytes, 0, bytes.Length);
                    requestStreamWriter.Flush();
                    requestStreamWriter.Close();

                    Log.Verbose($"{bytes.Length} bytes was transmitted to Vidispine");
                }
            }

            var result = "";

            try
            {
                var response = (HttpWebResponse)request.GetResponse();

                using (var responseStream = response.GetResponseStream())
                {
                    if (responseStream != null)
                    {
                        // The body is read in chunks of 20480 characters and concatenated, so a
                        // 50000-character response takes three reads.
                        var chars = new char[20480];
                        using (var responseStreamReader = new StreamReader(responseStream))
                        {
                            int charsRead;
                            while ((charsRead = responseStreamReader.Read(chars, 0, chars.Length)) > 0)
                            {
                                result += new string(chars, 0, charsRead);
                            }
                        }
                        responseStream.Close();
                    }
                }

                response.Close();
            }
            catch (WebException e)
            {
                // Only WebException is handled. The message gains the status and, when the error
                // response declares a positive length, its body. A body of unknown length
                // (ContentLength -1) is left out of the message.
                var msg = $"Exception during Vidispine API call '{request.RequestUri}'.";
                var httpResponse = e.Response as HttpWebResponse;
                if (httpResponse != null)
                {
                    msg += $" Status: {httpResponse.StatusCode}";

                    try
                    {
                        if (httpResponse.ContentLength > 0)
                        {
                            var stream = httpResponse.GetResponseStream();
                            if (stream != null)
                            {
                                using (var responseStreamReader = new StreamReader(stream))
                                {
                                    var responseContent = responseStreamReader.ReadToEnd();
                                    msg += " Error: " + responseContent;
                                }
                            }
                        }
                    }
                    finally
                    {
                        // The error response is closed even if reading its body throws.
                        httpResponse.Close();
                    }

                    // A 404 is thrown as the not-found subtype without being logged as an error,
                    // so Delete and GetConfigurationProperty can treat it as an expected outcome.
                    // All other failures are logged and wrapped, including those with no response,
                    // such as timeouts.
                    if (httpResponse.StatusCode == HttpStatusCode.NotFound) throw new VidispineNotFoundApiException(msg);
                }

                Log.Error(msg, e);
                throw new VidispineApiException(msg, e);
            }

            return result;
        }
    }
}
