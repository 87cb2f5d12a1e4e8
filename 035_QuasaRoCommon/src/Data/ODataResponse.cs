using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// One page of an OData result (search index, queued operations ...): the items, the total
    /// count when asked for, and facet counts by field.
    /// </summary>
    [Serializable]
    public class ODataResponse<T>
    {
        [JsonProperty("@odata.count")]
        public int? Count { get; set; }

        [JsonProperty("@search.facets")]
        public IDictionary<string, SearchFacetValue[]> Facets { get; set; }

        [JsonProperty("value")]
        public List<T> Value { get; set; }
    }

    /// <summary>
    /// How many hits have one value of a faceted field.
    /// </summary>
    [Serializable]
    public class SearchFacetValue
    {
        [JsonProperty("value")]
        public object Value { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; }
    }
}
