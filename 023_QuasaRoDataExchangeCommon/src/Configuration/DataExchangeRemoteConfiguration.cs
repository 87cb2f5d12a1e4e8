using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace QuasaRo.DataExchange.Common.Configuration
{
    /// <summary>
    /// remote configuration sent from Quasaro Events
    /// </summary>
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class DataExchangeRemoteConfiguration
    {
        /// <summary>
        /// Gets or sets the configurations.
        /// </summary>
        /// <value>
        /// The configurations.
        /// </value>
        [DataMember]
        [JsonProperty(PropertyName = "quasaroSettings", Required = Required.Always)]
        public QuasaRoSettings QuasaRoSettings
        {
            // Required in JSON, so a remote configuration without "quasaroSettings" fails to
            // deserialise, while "clientSettings" may be absent and leave Client null.
            get;
            set;
        }

        /// <summary>
        /// Client settings
        /// </summary>
        [JsonProperty(PropertyName = "clientSettings")]
        [DataMember]
        public ClientSettings Client { get; set; }
    }
}
