using System;
using Newtonsoft.Json;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// A search (or suggest) request against the asset search index. The JSON names are the
    /// OData query options the api binds from the query string ($filter, $top ...).
    /// </summary>
    [Serializable]
    public class AssetsSearchRequest
    {
        /// <summary>
        /// The search text; how it is read depends on <see cref="QueryType"/>.
        /// </summary>
        [JsonProperty("search")]
        public string Search { get; set; }

        [JsonProperty("queryType")]
        public AssetSearchQueryTypes QueryType { get; set; }

        [JsonProperty("searchMode")]
        public AssetSearchModes SearchMode { get; set; }

        /// <summary>
        /// An OData filter over the index fields, e.g. "vaultId eq 3".
        /// </summary>
        [JsonProperty("$filter")]
        public string Filter { get; set; }

        [JsonProperty("$orderby")]
        public string OrderBy { get; set; }

        /// <summary>
        /// Comma separated index fields to return; empty or "*" returns all.
        /// </summary>
        [JsonProperty("$select")]
        public string Select { get; set; }

        [JsonProperty("$top")]
        public int? Top { get; set; }

        [JsonProperty("$skip")]
        public int? Skip { get; set; }

        /// <summary>
        /// True to have the total number of hits returned.
        /// </summary>
        [JsonProperty("$count")]
        public bool Count { get; set; }

        /// <summary>
        /// Fields to return facet counts for ("field" or "field,options").
        /// </summary>
        [JsonProperty("facet")]
        public string[] Facet { get; set; }

        [JsonProperty("suggesterName")]
        public string SuggesterName { get; set; }

        /// <summary>
        /// When true, the conversions of the hits carry no rendered Html.
        /// </summary>
        [JsonProperty("disableHtml")]
        public bool DisableHtml { get; set; }
    }
}
