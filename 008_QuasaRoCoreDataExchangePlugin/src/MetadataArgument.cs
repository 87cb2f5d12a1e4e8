/*
 * Describes one metadata change as JSON: the version and definition it concerns, plus the value
 * before and after as strings, which are empty when that side had no value.
 */
using Newtonsoft.Json;

namespace QuasaRo.Core.DataExchangePlugin
{
    public class MetadataArgument
    {
        [JsonProperty(PropertyName = "versionId", Required = Required.Always)]
        public int VersionId { get; set; }

        [JsonProperty(PropertyName = "metadataDefinitionId", Required = Required.Always)]
        public int MetadataDefinitionId { get; set; }

        [JsonProperty(PropertyName = "valueBefore", Required = Required.Always)]
        public string ValueBefore { get; set; }

        [JsonProperty(PropertyName = "valueAfter", Required = Required.Always)]
        public string ValueAfter { get; set; }
    }
}
