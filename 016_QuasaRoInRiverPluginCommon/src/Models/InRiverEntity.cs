using System.Collections.Generic;
using Newtonsoft.Json;

namespace QuasaRo.InRiverPlugin.Common.Models
{
    public class InRiverEntity
    {
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }

        /// <summary>
        /// JsonIgnore in order to not interfere with lookup; must be filled in code after loading.
        /// </summary>
        [JsonIgnore]
        public List<string> Identities { get; set; } // We cannot rely on either a single identity nor the fields, must now receive identities this way.
                                                    // JsonIgnore in order to not interfere with lookup
        [JsonProperty(PropertyName = "metadataDefId")]
        public int MdDefinitionId { get; set; }

        [JsonProperty(PropertyName = "jsonQuery")]
        public string JsonQuery { get; set; }
    }
}
