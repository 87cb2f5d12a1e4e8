using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace QuasaRo.DataExchange.Common.Messages
{
    /// <summary>
    /// Media conversion model
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class MediaConversion
    {
        /// <summary>
        /// Gets or sets the format identifier.
        /// </summary>
        /// <value>
        /// The format identifier.
        /// </value>
        [JsonProperty(PropertyName = "formatId", Required = Required.Always)]
        [DataMember]
        public int FormatId { get; set; }

        /// <summary>
        /// Gets or sets the name of the format.
        /// </summary>
        /// <value>
        /// The name of the format.
        /// </value>
        [JsonProperty(PropertyName = "formatName", Required = Required.Always)]
        [DataMember]
        public string FormatName { get; set; }

        /// <summary>
        /// Gets or sets the width.
        /// </summary>
        /// <value>
        /// The width.
        /// </value>
        [JsonProperty(PropertyName = "width", Required = Required.Always)]
        [DataMember]
        public int Width { get; set; }

        /// <summary>
        /// Gets or sets the height.
        /// </summary>
        /// <value>
        /// The height.
        /// </value>
        [JsonProperty(PropertyName = "height", Required = Required.Always)]
        [DataMember]
        public int Height { get; set; }

        /// <summary>
        /// Gets or sets the URL.
        /// </summary>
        /// <value>
        /// The URL.
        /// </value>
        [JsonProperty(PropertyName = "url", Required = Required.Always)]
        [DataMember]
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the type of the MIME.
        /// </summary>
        /// <value>
        /// The type of the MIME.
        /// </value>
        [JsonProperty(PropertyName = "mimeType", Required = Required.Default)]
        [DataMember]
        public string MimeType { get; set; }
    }
}
