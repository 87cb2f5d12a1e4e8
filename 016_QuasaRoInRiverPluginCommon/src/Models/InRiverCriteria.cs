/*
 * JSON-bound model pairing a criteria type string with a metadata definition id.
 */
using Newtonsoft.Json;

namespace QuasaRo.InRiverPlugin.Common.Models
{
    public class InRiverCriteria
    {
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }

        [JsonProperty(PropertyName = "metadataDefId")]
        public int MdDefinitionId { get; set; }

    }
}
