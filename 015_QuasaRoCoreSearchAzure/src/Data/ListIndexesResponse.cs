using System.Collections.Generic;
using Newtonsoft.Json;

namespace QuasaRo.Core.Search.Azure.Data
{
    /// <summary>
    /// The indexes of a search service, by name.
    /// </summary>
    public class ListIndexesResponse
    {
        [JsonProperty("value")]
        public List<IndexListItem> Value { get; set; }
    }

    public class IndexListItem
    {
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
