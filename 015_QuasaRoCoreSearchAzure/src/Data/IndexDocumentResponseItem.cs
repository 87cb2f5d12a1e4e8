using System.Net;
using Newtonsoft.Json;

namespace QuasaRo.Core.Search.Azure.Data
{
    /// <summary>
    /// The service's result for one document of an index batch.
    /// </summary>
    public class IndexDocumentResponseItem
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("status")]
        public bool Status { get; set; }

        [JsonProperty("errorMessage")]
        public string ErrorMessage { get; set; }

        [JsonProperty("statusCode")]
        public HttpStatusCode StatusCode { get; set; }
    }
}
