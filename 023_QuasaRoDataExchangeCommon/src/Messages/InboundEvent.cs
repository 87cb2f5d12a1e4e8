/*
 * Base for inbound status messages: Parse deserialises JSON into a chosen subclass, and each event
 * must carry an event type, status code and status message.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace QuasaRo.DataExchange.Common.Messages
{
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class InboundEvent : IQuasaroEvent
    {
        public static T Parse<T>(string json) where T: InboundEvent
        {
            // Any deserialisation error, such as malformed JSON, null input or a missing required
            // field, is swallowed and returned as null, so callers must check the result.
            try
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        [JsonProperty(PropertyName = "eventType", Required = Required.Always)]
        [DataMember]
        public InboundEventType EventType { get; set; }

        [JsonProperty(PropertyName = "statusCode", Required = Required.Always)]
        [DataMember]
        public int StatusCode { get; set; }

        [JsonProperty(PropertyName = "statusMessage", Required = Required.Always)]
        [DataMember]
        public string StatusMessage { get; set; }

    }
}
