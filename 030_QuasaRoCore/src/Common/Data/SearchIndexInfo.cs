/*
 * JSON-serializable record of one search index: id, schema version, activation time and service
 * connection details, with camelCase JSON names.
 */
using System;
using Newtonsoft.Json;

namespace QuasaRo.Core.Common.Data
{
    [Serializable]
    public class SearchIndexInfo
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        
        [JsonProperty("version")]
        public int Version { get; set; }

        [JsonProperty("activated")]
        public DateTime? Activated { get; set; }

        [JsonProperty("serviceName")]
        public string ServiceName { get; set; }
        
        [JsonProperty("apiKey")]
        public string ApiKey { get; set; }

        [JsonProperty("indexName")]
        public string IndexName { get; set; }

        public SearchIndexInfo()
        {
        }

        /// <summary>
        /// This constructor leaves the connection fields (service name, API key and index name)
        /// null.
        /// </summary>
        public SearchIndexInfo(int id, int version, DateTime? activated = null)
        {
            Id = id;
            Version = version;
            Activated = activated;
        }
    }
}
