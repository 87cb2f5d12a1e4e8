/*
 * Carries the parameters of one search query as a JSON request body, with nullable members for
 * everything optional.
 */
using Newtonsoft.Json;

namespace QuasaRo.Core.Search.Azure.Data
{
    public class SearchRequestBody
    {
        public bool Count { get; set; }
        public string[]? Facets { get; set; }
        public string? Filter { get; set; }
        public string? Highlight { get; set; }
        public string? HighlightPreTag { get; set; }
        public string? HighlightPostTag { get; set; }
        public int? MinimumCoverage { get; set; }

        /// <summary>
        /// Only OrderBy names its JSON key explicitly, as lowercase "orderby". The other keys
        /// follow whatever serializer settings are in use.
        /// </summary>
        [JsonProperty("orderby")]
        public string? OrderBy { get; set; }
        public string? QueryType { get; set; }
        public string[]? ScoringParameters { get; set; }
        public string? ScoringStatistics { get; set; }
        public string? Search { get; set; }
        public string? SearchFields { get; set; }
        public string? SearchMode { get; set; }
        public string? Select { get; set; }
        public string? SessionId { get; set; }
        /// <summary>
        /// Count and Skip are plain values, so when unset they are false and 0 rather than null.
        /// </summary>
        public int Skip { get; set; }
        public int? Top { get; set; }
        public string? SuggesterName { get; set; }
    }
}
