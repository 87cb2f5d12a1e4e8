using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace QuasaRo.DataExchange.Common.Configuration
{
    /// <summary>
    /// Client types
    /// </summary>
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public enum ClientConnectionTypes
    {
        /// <summary>
        /// Restful
        /// </summary>
        [EnumMember]
        Restful,

        /// <summary>
        /// In-river
        /// </summary>
        [EnumMember]
        InRiver,

        /// <summary>
        /// Brandmaster
        /// </summary>
        [EnumMember]
        BrandMaster,

        /// <summary>
        /// Bus plug-in
        /// </summary>
        [EnumMember]
        AxBus,

        /// <summary>
        /// For testing purposes only
        /// </summary>
        [EnumMember]
        Dummy = 999
    }
    /// <summary>
    /// Client settings for all implementations
    /// </summary>
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class ClientSettings
    {
        /// <summary>
        /// Gets or sets the type of the connection.
        /// </summary>
        /// <value>
        /// The type of the connection.
        /// </value>
        [JsonProperty(PropertyName = "connectionType")]
        [DataMember]
        public virtual ClientConnectionTypes ConnectionType { get; set; }

        /// <summary>
        /// Generic endpoint url string
        /// </summary>
        /// <value>
        /// The endpoint URI.
        /// </value>
        [JsonProperty(PropertyName = "endpointUri")]
        [DataMember]
        public virtual string EndpointUri { get; set; }

        /// <summary>
        /// Username
        /// </summary>
        /// <value>
        /// The identity.
        /// </value>
        [JsonProperty(PropertyName = "identity")]
        [DataMember]
        public virtual string Identity { get; set; }

        /// <summary>
        /// Password
        /// </summary>
        /// <value>
        /// The secret.
        /// </value>
        [JsonProperty(PropertyName = "secret")]
        [DataMember]
        public virtual string Secret { get; set; }

        /// <summary>
        /// Misc information
        /// </summary>
        /// <value>
        /// The additional data.
        /// </value>
        [JsonProperty(PropertyName = "additionalData")]
        [DataMember]
        public virtual string AdditionalData { get; set; }

        /// <summary>
        /// Configurations supplied by client
        /// </summary>
        /// <value>
        /// The client configuration.
        /// </value>
        [JsonProperty(PropertyName = "clientConfig")]
        [DataMember]
        public virtual string ClientConfig { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientSettings"/> class.
        /// </summary>
        public ClientSettings()
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientSettings"/> class.
        /// </summary>
        /// <param name="connectionType">Type of the connection.</param>
        public ClientSettings(ClientConnectionTypes connectionType)
        {
            // The parameterless constructor leaves ConnectionType at its default, Restful, because
            // Restful is the first member with value 0. None of the settings members are marked
            // Required, so missing JSON keys leave nulls for the strings and Restful for the type.
            // The Dummy member is pinned to 999, so adding new types before it does not shift its
            // number. Identity and Secret hold credentials in plain string form and are serialised
            // by both JSON and data contract serialisers.
            this.ConnectionType = connectionType;
        }
    }
}
