/*
 * Reads the translator endpoint and key from a named connection string, posts a JSON array of
 * strings to the endpoint's /api/Translate path, and deserializes the reply. Translate serializes
 * the input into a memory stream and hands it to TranslatorFunctionCall. TranslatorFunctionCall
 * reads Config to build the URL and the X-Functions-Key header. Config parses the connection
 * string on first access and caches the result in _apiConfig.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using QuasaRo.Abstractions;
using QuasaRo.Common;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Translator.Azure.Data;
using Newtonsoft.Json;

namespace QuasaRo.Core.Translator.Azure
{
    public class AzureTranslatorApiHelper
    {
        private const string EndpointKey = "endpoint";
        private const string ApiKeyKey = "apikey";
        private static readonly ILog Log = LogManager.GetLogger(typeof(AzureTranslatorApiHelper));

        private AzureTranslatorApiConfiguration _apiConfig;

        public AzureTranslatorApiConfiguration Config
        {
            get
            {
                if (_apiConfig != null)
                    return _apiConfig;

                // Splits the connection string into key=value pairs separated by semicolons. A
                // value wrapped in single quotes may contain semicolons. Keys are lowercased, so
                // 'Endpoint' and 'ENDPOINT' both match EndpointKey. A key that appears twice makes
                // ToDictionary throw.
                var kv = Regex.Matches(ConnectionStringUtil.GetConnectionString(AzureTranslator.ConnectionStringName), "\\s*(?<key>[^;=]+)\\s*=\\s*((?<value>[^'][^;]*)|'(?<value>[^']*)')").Cast<Match>().ToDictionary(m => m.Groups["key"].Value.ToLower(), m => m.Groups["value"].Value);
                var result = new AzureTranslatorApiConfiguration();
                if (!kv.ContainsKey(EndpointKey))
                    throw new QuasaRoConfigurationException("Missing endpoint configuration in connection string " + AzureTranslator.ConnectionStringName);
                result.Endpoint = kv[EndpointKey];
                // Only one trailing slash is removed, so the path added later with its own leading
                // slash does not double it. For example, 'abc/' becomes 'abc'. An endpoint of just
                // '/' becomes empty and fails the check below.
                if (result.Endpoint.EndsWith("/", System.StringComparison.Ordinal))
                    result.Endpoint = result.Endpoint.Substring(0, result.Endpoint.Length - 1);
                if (string.IsNullOrWhiteSpace(result.Endpoint))
                    throw new QuasaRoConfigurationException("Malformed endpoint configuration in connection string " + AzureTranslator.ConnectionStringName + ". Cannot be empty. Was '" + kv[EndpointKey] + "'");

                if (!kv.ContainsKey(ApiKeyKey))
                    throw new QuasaRoConfigurationException("Missing apikey configuration in connection string " + AzureTranslator.ConnectionStringName);
                result.ApiKey = kv[ApiKeyKey];
                if (string.IsNullOrWhiteSpace(result.ApiKey))
                    throw new QuasaRoConfigurationException("Malformed apikey configuration in connection string " + AzureTranslator.ConnectionStringName + ". Cannot be empty. Was '" + kv[ApiKeyKey] + "'");

                // The result is cached only after both values validate, so a failed parse is
                // repeated on every access instead of being stored.
                _apiConfig = result;
                
                return _apiConfig;
            }
        }

        public System.Collections.Generic.List<AzureTranslation> Translate(System.Collections.Generic.List<string> text,
            System.Collections.Generic.IEnumerable<string> languages = null)
        {
            // The request body is the input list written as a JSON array of strings.
            var input = JsonConvert.SerializeObject(text);
            using (var postData = new MemoryStream())
            {
                var byteArray = Encoding.UTF8.GetBytes(input);
                postData.Write(byteArray, 0, byteArray.Length);
                // Rewinds after writing so that TranslatorFunctionCall reads the stream from its
                // start. The stream's Length also becomes the request's ContentLength.
                postData.Position = 0;
                // The raw response text is parsed as a JSON array of AzureTranslation objects.
                return JsonConvert.DeserializeObject<System.Collections.Generic.List<AzureTranslation>>(TranslatorFunctionCall(postData, languages));
            }
        }

        /// <summary>
        /// Call Azure Translator API
        /// </summary>
        /// <param name="requestStream">Data to be posted with the request</param>
        /// <param name="languages">Target languages, optional</param>
        /// <returns>Content returned from server</returns>
        private string TranslatorFunctionCall(Stream requestStream = null, System.Collections.Generic.IEnumerable<string> languages = null)
        {
            var url = Config.Endpoint + "/api/Translate";
            // Languages are joined with commas and are not URL-escaped, so de and fr give
            // '?languages=de,fr'. A null or empty sequence adds no query string.
            if (languages != null && languages.Any())
                url += "?languages=" + string.Join(",", languages);
            var httpRequest = (HttpWebRequest)HttpWebRequest.Create(url);
            httpRequest.Headers.Add("X-Functions-Key", Config.ApiKey);

            httpRequest.ContentType = "application/json; charset=utf8";
            httpRequest.Method = "POST";
            httpRequest.Accept = "application/json; charset=utf8";

            if (requestStream != null)
            {
                // ContentLength is set before the request stream is opened and must equal the
                // number of bytes written below. Errors raised while writing happen outside the
                // try and are not wrapped.
                httpRequest.ContentLength = requestStream.Length;
                using (var s = httpRequest.GetRequestStream())
                {
                    var data = requestStream.ReadAll();
                    s.Write(data, 0, data.Length);
                    s.Flush();
                    s.Close();
                    Log.Verbose(string.Format("{0} bytes was transmitted to Azure Translator", data.Length));
                }
            }

            try
            {
                using (var resp = httpRequest.GetResponse())
                {
                    return resp.ReadAllContentAsString();
                }
            }
            catch (WebException we)
            {
                // Non-success status codes and failures with no response are wrapped with the
                // request URL; any error body is added to the message.
                var body = we.Response != null ? we.Response.ReadAllContentAsString() : null;
                throw new System.Exception(string.Format("Exception during Azure Translator API call '{0}'. {1}", httpRequest.RequestUri, body), we);
            }
            catch (System.Exception e)
            {
                // Catches any other error from GetResponse or from reading the response. An
                // exception thrown inside the WebException handler above is not caught here.
                throw new System.Exception(string.Format("Exception during Azure Translator API call '{0}'.", httpRequest.RequestUri), e);
            }

        }
    }
}
