using System;
using System.Runtime.Serialization;

namespace QuasaRo.DataExchange.Common.Messages
{
    /// <summary>
    /// Asset update event implementation
    /// </summary>
    [System.Serializable]
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class QuasaroUpdateEvent : QuasaroAssetMediaEvent
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="QuasaroUpdateEvent" /> class.
        /// </summary>
        public QuasaroUpdateEvent() : base() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuasaroUpdateEvent"/> class.
        /// </summary>
        /// <param name="mediaItemId">The media item identifier.</param>
        public QuasaroUpdateEvent(int mediaItemId) : base(QuasaroEventType.MediaUpdated, mediaItemId) { }
    }
}
