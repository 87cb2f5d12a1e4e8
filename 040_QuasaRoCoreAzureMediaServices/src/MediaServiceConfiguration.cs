using QuasaRo.Core.Lantavan.Play;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using QuasaRo.Common.Serialization;

namespace QuasaRo.Core.AzureMediaServices
{
    /// <summary>
    /// Stored as camel-case JSON. Tier and ChangeToTier are written as enum names, so renaming a
    /// tier member breaks stored settings. Tier stays Free when absent from the JSON, and
    /// ChangeToTier is null when no change is pending.
    /// </summary>
    public class MediaServiceConfiguration
    {
        /// <summary>
        /// Media service id 
        /// </summary>
        public string MediaServiceId { get; set; }

        /// <summary>
        /// Id for client app (service principal)
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Client secret used to identify the Azure Media Service account.
        /// </summary>
        public string ClientSecret { get; set; }

        /// <summary>
        /// Azure Blob Storage key.
        /// </summary>
        public string StorageKey { get; set; }

        /// <summary>
        /// Azure storage account name.
        /// </summary>
        public string StorageAccountName { get; set; }

        /// <summary>
        /// Optional asset prefix. Helps clean up Azure if needed etc.
        /// </summary>
        public string AssetPrefix { get; set; }

        /// <summary>
        /// Endpoint hostname
        /// </summary>
        public string StreamingEndpointHostname { get; set; }

        /// <summary>
        /// Service Tier, usually provisioned and set indirectly by admin 
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public VideoServiceTier Tier { get; set; } = VideoServiceTier.Free;

        /// <summary>
        /// Service Tier if we need to change service tier. Value will be set when admin triggers Service tier change.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public VideoServiceTier? ChangeToTier { get; set; }


        public int ExtraHours { get; set; }

        public static MediaServiceConfiguration Parse(string json)
        {
            return QuasaRo.Common.Serialization.JsonConverter.CamelCase.Deserialize<MediaServiceConfiguration>(json);
        }

        public string ToJson()
        {
            return QuasaRo.Common.Serialization.JsonConverter.CamelCase.Serialize(this);
        }
    }
}
