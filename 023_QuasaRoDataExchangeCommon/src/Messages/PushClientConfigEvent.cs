/*
 * Event pushing a client configuration as a string; the constructor passes PushClientConfig to the
 * base and stores the text, which JSON requires to be present.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace QuasaRo.DataExchange.Common.Messages
{
    [System.Serializable]
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class PushClientConfigEvent : QuasaroEvent
    {
        [JsonProperty(PropertyName = "configuration", Required = Required.Always)]
        [DataMember]
        public string Configuration { get; set; }


        public PushClientConfigEvent(string configuration) : base(QuasaroEventType.PushClientConfig)
        {
            this.Configuration = configuration;
        }
    }
}
