using System.Collections.Specialized;
using System.IO;
using QuasaRo.Vidispine.Common.Configuration;
using QuasaRo.Vidispine.Common.Data;
using System.Collections.Generic;

namespace QuasaRo.Vidispine.Common
{
    /// <summary>
    /// REST calls to the server. The typed methods return the response read as a document of type
    /// T.
    /// </summary>
    public interface IApiHelper
    {
        /// <summary>
        /// Settings used to build the calls, such as base URL and credentials.
        /// </summary>
        VidispineConfig Config { get; }

        /// <summary>
        /// HTTP GETs a requested document/resource.
        /// </summary>
        /// <param name="restSegments">The REST segments to HTTP GET.</param>
        /// <param name="queryParameters">The collection of query parameters, optional.</param>
        /// <param name="acceptType">(optional) the desred/acceptable content type</param>
        /// <param name="contentType">(optional) the content type to send.</param>
        /// <returns>A T result populated from the result string from the requested document/resource.</returns>
        T Get<T>(string restSegments, NameValueCollection queryParameters = null, string acceptType = "application/json", string contentType = "application/json") where T : DocumentBase;

        /// <summary>
        /// HTTP PUTs to the requested document/resource.
        /// </summary>
        /// <param name="restSegments">The REST segments to HTTP PUT.</param>
        /// <param name="queryParameters">The collection of query parameters, optional.</param>
        /// <param name="content">The data to HTTP PUT.</param>
        /// <param name="acceptType">(optional) the desred/acceptable content type</param>
        /// <param name="contentType">(optional) the content type to send.</param>
        /// <returns>A T result populated from the result string from the requested document/resource.</returns>
        T Put<T>(string restSegments, NameValueCollection queryParameters = null, object content = null, string acceptType = "application/json", string contentType = "application/json") where T : DocumentBase;
        /// <summary>
        /// HTTP POSTs to the requested document/resource.
        /// </summary>
        /// <param name="restSegments">The REST segments to HTTP POST.</param>
        /// <param name="queryParameters">The collection of query parameters, optional.</param>
        /// <param name="content">The data to HTTP POST.</param>
        /// <param name="contentType">(optional) the content type to send.</param>
        /// <param name="acceptType">(optional) the desred/acceptable content type</param>
        /// <returns>A T result populated from the result string from the requested document/resource.</returns>
        T Post<T>(string restSegments, NameValueCollection queryParameters = null, object content = null, string contentType = "application/octet-stream", string acceptType = "application/json", IDictionary<string, string> headers=null) where T : DocumentBase;

        /// <summary>
        /// HTTP DELETEs the requested document/resource.
        /// </summary>
        /// <param name="restSegments">The REST segments to HTTP DELETE.</param>
        /// <param name="queryParameters">The collection of query parameters, optional.</param>
        /// <param name="acceptType">(optional) the desred/acceptable content type</param>
        /// <param name="contentType">(optional) the content type to send.</param>
        /// <returns>A T result populated from the result string from the requested document/resource.</returns>
        T Delete<T>(string restSegments, NameValueCollection queryParameters = null, string acceptType = "application/json", string contentType = "*/*") where T : DocumentBase;

        /// <summary>
        /// Sends a request of any HTTP method and returns the raw response text. requestStream,
        /// when given, is the request body; headers add extra request headers.
        /// </summary>
        string RestCall(string httpMethod, string restSegments, NameValueCollection queryParameters, string acceptType, string contentType,
            Stream requestStream=null, IDictionary<string, string> headers=null);

        /// <summary>
        /// Like RestCall, but the body is given as an object rather than a stream.
        /// </summary>
        string RestCallWithContent(string httpMethod, string restSegments, NameValueCollection queryParameters, string acceptType, string contentType,
            object content, IDictionary<string, string> headers = null);

        void Delete(string restSegments, NameValueCollection queryParameters = null, string acceptType = "application/json", string contentType = "*/*");

        /// <summary>
        /// HTTP PUTs to the requested document/resource.
        /// </summary>
        /// <param name="restSegments">The REST segments to HTTP PUT.</param>
        /// <param name="queryParameters">The collection of query parameters, optional.</param>
        /// <param name="content">The data to HTTP PUT.</param>
        /// <param name="acceptType">(optional) the desred/acceptable content type</param>
        /// <param name="contentType">(optional) the content type to send.</param>
        /// <returns>A T result populated from the result string from the requested document/resource.</returns>
        string Put(string restSegments, NameValueCollection queryParameters = null, object content = null, string acceptType = "application/json", string contentType = "application/json");

        /// <summary>
        /// Returns the names of shape presets that match the given MIME type.
        /// </summary>
        IList<string> FindMatchingShapePresets(string mimeType);
    }
}
