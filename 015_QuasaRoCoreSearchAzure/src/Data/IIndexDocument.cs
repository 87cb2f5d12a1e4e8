/*
 * Gives each index document a serialized "@search.action" field naming its operation.
 */
using Newtonsoft.Json;

namespace QuasaRo.Core.Search.Azure.Data
{
    public interface IIndexDocument
    {
        [JsonProperty("@search.action")]
        string? SearchAction { get; set; }
    }
}
