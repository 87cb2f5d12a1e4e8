/*
 * Inbound event with a required media item id and metadata list, plus an optional image type.
 * Metadata starts empty so InRiverEventConverter can add entries directly.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.InRiverPlugin.Common.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuasaRo.InRiverPlugin.Common.ServiceBus
{
    [Serializable]
    public class InRiverEvent
    {        
        [JsonProperty(PropertyName = "mediaItemId", Required = Required.Always)]
        public int MediaItemId { get; set; }

        [JsonProperty(PropertyName = "imageType")]
        public string ImageType { get; set; }

        [JsonProperty(PropertyName = "metadata", Required = Required.Always)]
        public List<DynamicMetadata> Metadata { get; set; }

        public InRiverEvent()
        {
            Metadata = new List<DynamicMetadata>();
        }
    }
}
