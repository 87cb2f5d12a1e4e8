/*
 * Models an inbound media message that also carries a list of member values, on top of the media
 * item id and status fields it inherits.
 */
using QuasaRo.DataExchange.Common.Configuration;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace QuasaRo.DataExchange.Common.Messages
{
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class ClientMessageEvent : MediaMessageEvent
    {
        [JsonProperty(PropertyName = "members", Required = Required.Always)]
        [DataMember]
        public List<DynamicValueMember> Members { get; set; }

        public ClientMessageEvent()
        {
            // Keeps Members non-null for instances built in code rather than from JSON.
            Members = new List<DynamicValueMember>();
        }
    }
}
