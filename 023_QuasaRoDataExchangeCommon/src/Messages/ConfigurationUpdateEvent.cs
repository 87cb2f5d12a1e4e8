/*
 * Event announcing a configuration update: the constructor passes ConfigurationUpdated to the
 * QuasaroEvent base and stores the given identifier.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace QuasaRo.DataExchange.Common.Messages
{
    [System.Serializable]
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class ConfigurationUpdateEvent : QuasaroEvent
    {
        /// <summary>
        /// Required in JSON, so a payload without "identifier" fails to deserialise.
        /// </summary>
        [JsonProperty(PropertyName = "identifier", Required = Required.Always)]
        [DataMember]
        public string Identifier { get; set; }


        public ConfigurationUpdateEvent(string id) : base(QuasaroEventType.ConfigurationUpdated)
        {
            Identifier = id;
        }
    }
}
