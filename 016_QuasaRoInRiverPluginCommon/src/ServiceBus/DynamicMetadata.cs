/*
 * Metadata entry carried in events. Its name uses the required key entityName. The definition id
 * is never serialized and is filled in code, as InRiverEventConverter does.
 */
using QuasaRo.Common.Data;
using Newtonsoft.Json;

namespace QuasaRo.InRiverPlugin.Common.ServiceBus
{
    public class DynamicMetadata
    {
        [JsonProperty(PropertyName = "entityName", Required = Required.Always)]
        public string DefinitionName { get; set; }

        [JsonProperty(PropertyName = "valueType")]
        public string DefinitionType { get; set; }

        [JsonProperty(PropertyName = "value")]
        public object Value { get; set; }

        [JsonIgnore]
        public int MetadataDefinitionId { get; set; }

    }
}
