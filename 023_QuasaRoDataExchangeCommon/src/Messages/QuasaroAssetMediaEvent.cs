using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuasaRo.DataExchange.Common.Messages
{
    /// <summary>
    /// Media related event base implementation
    /// </summary>
    [System.Serializable]
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class QuasaroAssetMediaEvent : QuasaroAssetDataEvent
    {
        /// <summary>
        /// Gets or sets the conversions.
        /// </summary>
        /// <value>
        /// The conversions.
        /// </value>
        [JsonProperty(PropertyName = "conversions", Required = Required.Always)]
        [DataMember]
        public List<MediaConversion> MediaConversions { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuasaroAssetMediaEvent"/> class.
        /// </summary>
        protected QuasaroAssetMediaEvent()
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuasaroAssetMediaEvent"/> class.
        /// </summary>
        /// <param name="eventType">Type of the event.</param>
        /// <param name="mediaItemId">The media item identifier.</param>
        protected QuasaroAssetMediaEvent(QuasaroEventType eventType, int mediaItemId)
            : base(eventType, mediaItemId)
        { }
    }
}
