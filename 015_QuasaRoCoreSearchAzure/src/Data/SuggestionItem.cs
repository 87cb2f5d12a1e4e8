/*
 * Maps each suggestion result's "@search.text" field onto SearchText.
 */
using QuasaRo.Core.Common.Search;
using Newtonsoft.Json;

namespace QuasaRo.Core.Search.Azure.Data
{
    public class SuggestionItem : ISuggestionItem
    {
        [JsonProperty("@search.text")]
        public string SearchText { get; set; }
    }
}
