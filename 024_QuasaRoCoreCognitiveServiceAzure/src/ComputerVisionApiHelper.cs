/*
 * Sends JSON requests to a Computer Vision endpoint read from a connection string and deserializes
 * the replies. GetAreaOfInterest and AnalyzeImage build a small JSON body and pass it through
 * RestCallWithContent, which turns any content into a stream. RestCall then builds the query
 * string, and InnerRestCall performs the HTTP request with the subscription key header. Config is
 * parsed once per instance and cached in _apiConfig, so each new helper reparses the connection
 * string unless Config is assigned. HTTP error responses that carry a body are returned as text
 * just like successes, leaving callers to inspect the parsed error fields.
 */
namespace QuasaRo.Core.CognitiveService.Azure
{
    using QuasaRo.Abstractions;
    using QuasaRo.Common;
    using QuasaRo.Common.Data;
    using QuasaRo.Common.Lib.IO;
    using QuasaRo.Common.Lib.Web;
    using QuasaRo.Core.CognitiveService.Azure.Data;
    using QuasaRo.Core.Common.Logging;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web;

    /// <summary>
    /// ComputerVisionApiHelper
    /// </summary>
    public class ComputerVisionApiHelper
    {
        /// <summary>
        /// Keys parsed from the connection string are lowercased before lookup, so "Endpoint" and
        /// "ENDPOINT" both match this key.
        /// </summary>
        private const string EndpointKey = "endpoint";

        private const string ApiKeyKey = "apikey";

        private static readonly ILog Log = LogManager.GetLogger(typeof(ComputerVisionApiHelper));

        /// <summary>
        /// Only SerializeObject uses these settings: camelCase names, with nulls and default values
        /// omitted. Responses are deserialized with Json.NET defaults instead.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore
        };

        /// <summary>
        /// Holds the parsed configuration once the Config getter succeeds; it stays null while
        /// parsing keeps throwing.
        /// </summary>
        private CognitiveServicesApiConfiguration _apiConfig;

        /// <summary>
        /// Gets or sets Config
        /// </summary>
        /// <exception cref="QuasaRoConfigurationException">Malformed configuration string</exception>
        public CognitiveServicesApiConfiguration Config
        {
            get
            {
                if (_apiConfig != null)
                {
                    return _apiConfig;
                }

                var dictionary = Regex.Matches(
                    ConnectionStringUtil.GetConnectionString(CognitiveService.ConnectionStringName),
                    @"\s*(?<key>[^;=]+)\s*=\s*((?<value>[^'][^;]*)|'(?<value>[^']*)')")
                    .Cast<Match>()
                    .ToDictionary(m => m.Groups["key"].Value.ToLower(), m => m.Groups["value"].Value);

                var result = new CognitiveServicesApiConfiguration();

                if (!dictionary.ContainsKey(EndpointKey))
                {
                    throw new QuasaRoConfigurationException(
                        $"Missing endpoint configuration in connection string {CognitiveService.ConnectionStringName}");
                }

                result.Endpoint = dictionary[EndpointKey];

                if (result.Endpoint.EndsWith("/"))
                {
                    result.Endpoint = result.Endpoint.Substring(0, result.Endpoint.Length - 1);
                }

                // This check runs after trimming, so an endpoint of just "/" becomes empty and is
                // rejected here.
                if (string.IsNullOrWhiteSpace(result.Endpoint))
                {
                    throw new QuasaRoConfigurationException(
                        $"Malformed endpoint configuration in connection string {CognitiveService.ConnectionStringName}. Cannot be empty. Was '{dictionary[EndpointKey]}'");
                }

                if (!dictionary.ContainsKey(ApiKeyKey))
                {
                    throw new QuasaRoConfigurationException(
                        $"Missing apikey configuration in connection string {CognitiveService.ConnectionStringName}");
                }

                result.ApiKey = dictionary[ApiKeyKey];

                if (string.IsNullOrWhiteSpace(result.ApiKey))
                {
                    throw new QuasaRoConfigurationException(
                        $"Malformed apikey configuration in connection string {CognitiveService.ConnectionStringName}. Cannot be empty. Was '{dictionary[ApiKeyKey]}'");
                }

                // The configuration is cached only after both values pass validation.
                _apiConfig = result;
                return _apiConfig;
            }

            // Assigning skips parsing and validation entirely; assigning null makes the next read
            // parse the connection string again.
            set => _apiConfig = value;
        }

        /// <summary>
        /// Rest call with content as string or stream
        /// </summary>
        /// <param name="httpMethod">HTTP method</param>
        /// <param name="restSegments">REST segments</param>
        /// <param name="queryParameters">Query parameters</param>
        /// <param name="acceptType">Accept type</param>
        /// <param name="contentType">Content type</param>
        /// <param name="content">Content</param>
        /// <param name="headers">Header parameters</param>
        /// <returns>REST call result as string</returns>
        public string RestCallWithContent(string httpMethod, string restSegments,
            IDictionary<string, string> queryParameters, string acceptType, string contentType, object content,
            IDictionary<string, string> headers = null)
        {
            var contentStream = content as Stream;
            // Null content or content that is already a Stream goes straight through without
            // copying.
            if (content == null || contentStream != null)
            {
                return this.RestCall(httpMethod, restSegments, queryParameters, acceptType, contentType, contentStream,
                    headers);
            }

            // A string is sent as-is; any other object is serialized to JSON with JsonSettings.
            var stringContent = content as string ?? SerializeObject(content);

            // Both the writer and the stream stay open until RestCall has returned, because the
            // request body is read from this stream during the call.
            using (var requestStream = new MemoryStream())
            using (var requestWriter = new StreamWriter(requestStream))
            {
                requestWriter.Write(stringContent);
                // Flush pushes the writer's buffered text into the MemoryStream, and rewinding
                // lets the request body be read from its start.
                requestWriter.Flush();
                requestStream.Position = 0;
                
                return this.RestCall(httpMethod, restSegments, queryParameters, acceptType, contentType, requestStream,
                    headers);
            }
        }

        /// <summary>
        /// Rest call
        /// </summary>
        /// <param name="httpMethod">HTTP method</param>
        /// <param name="restSegments">REST segments</param>
        /// <param name="queryParameters">Query parameters</param>
        /// <param name="acceptType">Accept type</param>
        /// <param name="contentType">Content type</param>
        /// <param name="requestStream">Request stream</param>
        /// <param name="headers">Header parameters</param>
        /// <returns>Response stream</returns>
        public string RestCall(string httpMethod, string restSegments, IDictionary<string, string> queryParameters,
            string acceptType, string contentType, Stream requestStream = null,
            IDictionary<string, string> headers = null)
        {
            // The method is normalized, so "post" becomes "POST".
            httpMethod = httpMethod.ToUpper();

            var queryString = string.Empty;

            if (queryParameters != null)
            {
                // Convert dictionary to NameValueCollection
                var nameValue = HttpUtility.ParseQueryString(string.Empty);
                // The collection returned by ParseQueryString URL-encodes on ToString. For
                // example, the visualFeatures value is sent with its commas percent-encoded.
                foreach (var key in queryParameters.Keys)
                {
                    nameValue[key] = queryParameters[key];
                }

                // An empty dictionary gives an empty string here, which makes InnerRestCall add no
                // '?'.
                queryString = $@"{nameValue}";
            }

            return this.InnerRestCall(httpMethod, restSegments, queryString, acceptType, contentType, requestStream, headers);
        }

        private string InnerRestCall(string httpMethod, string restSegments, string queryParameterString,
            string acceptType,
            string contentType, Stream requestStream = null, IDictionary<string, string> headers = null)
        {
            var url = this.Config.Endpoint + "/" + restSegments;

            if (!string.IsNullOrEmpty(queryParameterString))
            {
                url += "?" + queryParameterString;
            }

            var req = (HttpWebRequest)WebRequest.Create(url);
            // The API key is sent in a header, never in the URL.
            req.Headers.Add("Ocp-Apim-Subscription-Key", this.Config.ApiKey);
            req.ContentType = contentType;
            req.Method = httpMethod;
            req.Accept = acceptType;
            req.Timeout = 600000; // 10 minutes

            if (headers != null && headers.Any())
            {
                foreach (var key in headers.Keys)
                {
                    // HttpWebRequest rejects restricted headers such as Content-Type through
                    // Headers.Add, so those must go through the typed properties set above.
                    req.Headers.Add(key, headers[key]);
                }
            }

            if (requestStream != null)
            {
                // ContentLength must be set before the request stream is opened. It is taken from
                // the whole stream length, and callers rewind their streams to the start before
                // passing them.
                req.ContentLength = requestStream.Length;

                using (var rs = req.GetRequestStream())
                {
                    var buffer = requestStream.ReadAll();
                    rs.Write(buffer, 0, buffer.Length);
                    rs.Flush();
                    rs.Close();
                    // Only the byte count is logged, never the body or the key.
                    Log.Verbose($"{buffer.Length} bytes was transmitted to Cognitive Services");
                }
            }

            try
            {
                // The response is disposed as soon as its body has been read into a string.
                using (var resp = req.GetResponse())
                {
                    return resp.ReadAllContentAsString();
                }
            }
            catch (WebException wex) when (wex.Response != null)
            {
                // A non-success status that still carries a body is returned as text, so the
                // service's JSON error deserializes into Code and Message for the caller to check.
                return wex.Response.ReadAllContentAsString();
            }
            catch (Exception ex)
            {
                // Non-web failures and web failures without a response are wrapped, with the request URL kept for diagnosis.
                throw new CognitiveServicesException(
                    $"Exception during Cognitive Services API call '{req.RequestUri}'.",
                    ex);
            }
        }

        /// <summary>
        /// Serialize object to JSON string
        /// </summary>
        /// <param name="o">object</param>
        /// <param name="prettyPrint">Specifies if the returned JSON string should be formatted or not</param>
        /// <returns>JSON string</returns>
        public static string SerializeObject(object o, bool prettyPrint = false)
        {
            return prettyPrint ? JsonConvert.SerializeObject(o, Formatting.Indented, JsonSettings) : JsonConvert.SerializeObject(o, JsonSettings);
        }

        /// <summary>
        /// Get area of interest
        /// </summary>
        /// <param name="imageUrl">imageUrl</param>
        /// <returns>Area of interest in JSON-format</returns>
        /// <exception cref="CognitiveServicesException">Error during the API call</exception>
        public AreaOfInterestResponse GetAreaOfInterest(string imageUrl)
        {
            // The request body is a JSON object whose single url field holds imageUrl.
            var content = "{\"url\":\"" + imageUrl + "\"}";

            using (var stream = new MemoryStream())
            {
                // The stream is rewound after writing, and because it is a Stream,
                // RestCallWithContent passes it through unchanged.
                var contentByytes = Encoding.UTF8.GetBytes(content);
                stream.Write(contentByytes, 0, contentByytes.Length);
                stream.Position = 0;

                // The reply text is deserialized whether it came from a success or an error body,
                // so callers check Code on the result.
                return JsonConvert.DeserializeObject<AreaOfInterestResponse>(this.RestCallWithContent(
                    "POST",
                    "vision/v2.0/areaOfInterest",
                    null,
                    "application/json",
                    "application/json",
                    stream));
            }
        }

        /// <summary>
        /// Analyze image
        /// </summary>
        /// <param name="imageUrl">imageUrl</param>
        /// <returns>Image analyzing response as <see cref="ImageAnalyzerResponse"/></returns>
        public ImageAnalyzerResponse AnalyzeImage(string imageUrl)
        {
            var content = "{\"url\":\"" + imageUrl + "\"}";
            // This selects the eight feature sets that ImageAnalyzerResponse has properties for.
            var queryParameters = new Dictionary<string, string>
            {
                { "visualFeatures", "Categories,Tags,Color,Faces,Description,Brands,ImageType,Objects" }
            };

            using (var stream = new MemoryStream())
            {
                var contentByytes = Encoding.UTF8.GetBytes(content);
                stream.Write(contentByytes, 0, contentByytes.Length);
                stream.Position = 0;

                // Analysis uses the v3.0 route, while area of interest uses v2.0; both send and
                // accept JSON.
                return JsonConvert.DeserializeObject<ImageAnalyzerResponse>(this.RestCallWithContent(
                    "POST",
                    "vision/v3.0/analyze",
                    queryParameters,
                    "application/json",
                    "application/json",
                    stream));
            }
        }
    }
}
