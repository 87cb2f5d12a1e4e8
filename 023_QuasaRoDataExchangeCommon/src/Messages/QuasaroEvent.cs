using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace QuasaRo.DataExchange.Common.Messages
{
    /// <summary>
    /// Outbound event base implementation
    /// </summary>
    [System.Serializable]
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class QuasaroEvent : IQuasaroEvent
    {
        /// <summary>
        /// Gets or sets the type of the event.
        /// </summary>
        [JsonProperty(PropertyName = "eventType", Required = Required.Always)]
        [DataMember]
        public QuasaroEventType EventType { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuasaroEvent"/> class.
        /// </summary>
        protected QuasaroEvent()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuasaroEvent"/> class.
        /// </summary>
        /// <param name="eventType">Type of the event.</param>
        protected QuasaroEvent(QuasaroEventType eventType)
        {
            EventType = eventType;
        }
    }
}
