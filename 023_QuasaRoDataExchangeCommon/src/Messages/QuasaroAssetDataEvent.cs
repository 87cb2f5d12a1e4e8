using Newtonsoft.Json;
using QuasaRo.DataExchange.Common.Configuration;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuasaRo.DataExchange.Common.Messages
{
    /// <summary>
    /// Asset event carrying the exchanged member values
    /// </summary>
    [System.Serializable]
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class QuasaroAssetDataEvent : QuasaroAssetEvent
    {
        /// <summary>
        /// Gets or sets the version of the plugin that sent the event.
        /// </summary>
        [JsonProperty(PropertyName = "pluginVersion")]
        [DataMember]
        public string PluginVersion { get; set; }

        /// <summary>
        /// Gets or sets the members.
        /// </summary>
        [JsonProperty(PropertyName = "members", Required = Required.Always)]
        [DataMember]
        public List<DynamicValueMember> Members { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuasaroAssetDataEvent"/> class.
        /// </summary>
        public QuasaroAssetDataEvent()
        {
            Members = new List<DynamicValueMember>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuasaroAssetDataEvent"/> class.
        /// </summary>
        /// <param name="eventType">Type of the event.</param>
        /// <param name="mediaItemId">The media item identifier.</param>
        public QuasaroAssetDataEvent(QuasaroEventType eventType, int mediaItemId) : base(eventType, mediaItemId)
        {
            Members = new List<DynamicValueMember>();
        }
    }
}
