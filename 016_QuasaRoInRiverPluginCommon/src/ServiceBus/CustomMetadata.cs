/*
 * JSON model for a named metadata value. Name and value are Required.Always, so deserialization
 * throws when either is missing or null, while type is optional.
 */
using QuasaRo.Common.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace QuasaRo.InRiverPlugin.Common.ServiceBus
{
    public class CustomMetadata
    {
        [JsonProperty(PropertyName = "name", Required = Required.Always)]
        public string DefinitionName { get; set; }

        [JsonProperty(PropertyName = "type")]
        public string DefinitionType { get; set; }

        [JsonProperty(PropertyName = "value", Required = Required.Always)]
        public object Value { get; set; }
    }
}
