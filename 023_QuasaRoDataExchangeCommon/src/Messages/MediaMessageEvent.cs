/*
 * Inbound event tied to one media item; "mediaItemId" is required in JSON alongside the base
 * event's required fields.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace QuasaRo.DataExchange.Common.Messages
{
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class MediaMessageEvent : InboundEvent
    {
        [JsonProperty(PropertyName = "mediaItemId", Required = Required.Always)]
        [DataMember]
        public int MediaItemId { get; set; }
    }
}
