using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace QuasaRo.DataExchange.Common.Configuration
{
    /// <summary>
    /// Model holder
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class QuasaRoConnectionStrings
    {
        /// <summary>
        /// Service bus connection strings in outbound namespace
        /// </summary>
        [JsonProperty(PropertyName = "outboundServiceBus")]
        [DataMember]
        public string OutboundSb { get; set; }

        /// <summary>
        /// Service bus connection strings in inbound namespace
        /// </summary>
        [JsonProperty(PropertyName = "quasaroServiceBus")]
        [DataMember]
        public string QuasaroSb { get; set; }
    }
}
