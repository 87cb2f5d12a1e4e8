using QuasaRo.Core.Common.Search;
using Newtonsoft.Json;

namespace QuasaRo.Core.Search.Azure.Data
{
    /// <summary>
    /// Document count and storage size of an index, as the service's stats call returns them.
    /// </summary>
    public class IndexStatistics : IIndexStatistics
    {
        [JsonProperty("documentCount")]
        public int DocumentCount { get; set; }

        [JsonProperty("storageSize")]
        public long StorageSize { get; set; }
    }
}
