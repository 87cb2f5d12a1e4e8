using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace QuasaRo.DataExchange.Common.Messages
{
    /// <summary>
    /// Asset create event implementation
    /// </summary>
    [System.Serializable]
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class QuasaroCreateEvent : QuasaroAssetMediaEvent
    {
        /// <summary>
        /// Gets or sets the name of the media.
        /// </summary>
        /// <value>
        /// The name of the media.
        /// </value>
        [JsonProperty(PropertyName = "mediaName", Required = Required.Always)]
        [DataMember]
        public string MediaName { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuasaroCreateEvent"/> class.
        /// </summary>
        public QuasaroCreateEvent() : base() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuasaroCreateEvent"/> class.
        /// </summary>
        /// <param name="mediaItemId">The media item identifier.</param>
        public QuasaroCreateEvent(int mediaItemId) : base(QuasaroEventType.MediaCreated, mediaItemId) { }
    }
}
