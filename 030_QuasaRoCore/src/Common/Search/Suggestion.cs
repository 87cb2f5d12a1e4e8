/*
 * One search suggestion, serialized to JSON under the name searchText.
 */
using Newtonsoft.Json;

namespace QuasaRo.Core.Common.Search
{
    public class Suggestion
    {
        [JsonProperty("searchText")]
        public string SearchText { get; set; }
    }
}
