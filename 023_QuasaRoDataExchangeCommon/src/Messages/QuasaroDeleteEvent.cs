using System;
using System.Runtime.Serialization;

namespace QuasaRo.DataExchange.Common.Messages
{
    /// <summary>
    /// Asset delete event implementation
    /// </summary>
    [System.Serializable]
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class QuasaroDeleteEvent : QuasaroAssetEvent
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="QuasaroDeleteEvent" /> class.
        /// </summary>
        /// <param name="mediaItemId">The media item identifier.</param>
        public QuasaroDeleteEvent(int mediaItemId) : base(QuasaroEventType.MediaDeleted, mediaItemId)
        {

        }

    }
}
