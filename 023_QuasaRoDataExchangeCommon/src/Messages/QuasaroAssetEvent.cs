using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace QuasaRo.DataExchange.Common.Messages
{
    /// <summary>
    /// Event about one media asset
    /// </summary>
    [System.Serializable]
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class QuasaroAssetEvent : QuasaroEvent
    {
        /// <summary>
        /// Gets or sets the media item identifier.
        /// </summary>
        [JsonProperty(PropertyName = "mediaItemId", Required = Required.Always)]
        [DataMember]
        public int MediaItemId { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuasaroAssetEvent"/> class.
        /// </summary>
        protected QuasaroAssetEvent()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuasaroAssetEvent"/> class.
        /// </summary>
        /// <param name="eventType">Type of the event.</param>
        /// <param name="mediaItemId">The media item identifier.</param>
        protected QuasaroAssetEvent(QuasaroEventType eventType, int mediaItemId) : base(eventType)
        {
            MediaItemId = mediaItemId;
        }
    }
}
