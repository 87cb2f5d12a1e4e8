using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace QuasaRo.DataExchange.Common.Configuration
{
    /// <summary>
    /// Settings for an Quasaro client connection
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class QuasaroAuthentication
    {
        /// <summary>
        /// Gets or sets the quasaro server URL.
        /// </summary>
        /// <value>
        /// The quasaro server URL.
        /// </value>
        [DataMember(Name = "QuasaroUiUrl", Order = 1)]
        [JsonProperty(PropertyName = "quasaroUiUrl")]
        public string QuasaroUiUrl { get; set; }

        /// <summary>
        /// Gets or sets the SDK user.
        /// </summary>
        /// <value>
        /// The SDK user.
        /// </value>
        [DataMember(Name = "SdkUser", Order = 2)]
        [JsonProperty(PropertyName = "sdkUser")]
        public string SdkUser { get; set; }

        /// <summary>
        /// Gets or sets the SDK key.
        /// </summary>
        /// <value>
        /// The SDK key.
        /// </value>
        [DataMember(Name = "SdkKey", Order = 3)]
        [JsonProperty(PropertyName = "sdkKey")]
        public string SdkKey { get; set; }
    }
}
