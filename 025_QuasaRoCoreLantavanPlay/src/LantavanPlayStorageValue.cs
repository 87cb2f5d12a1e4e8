/*
 * JSON record kept in a media reference's storage value that names the Lantavan Play asset, with
 * an optional job id and URL. It is serialized and parsed through the shared
 * JsonConverter.Default.
 */
namespace QuasaRo.Core.Lantavan.Play
{
    using QuasaRo.Common.Serialization;
    using Newtonsoft.Json;

    public class LantavanPlayStorageValue
    {
        [JsonProperty("id")]
        public string AssetId { get; set; }

        [JsonProperty("jid")]
        public int? JobId { get; set; }

        [JsonProperty("u")]
        public string Url { get; set; }

        public double? KeyFrameInterval { get; set; }

        public string ToJson()
        {
            return QuasaRo.Common.Serialization.JsonConverter.Default.Serialize(this);
        }

        public static LantavanPlayStorageValue Parse(string json)
        {
            // Blank or whitespace input yields null instead of a deserialization error; callers
            // check for it with ?? throw or a null test.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            
            return QuasaRo.Common.Serialization.JsonConverter.Default.Deserialize<LantavanPlayStorageValue>(json);
        }
    }
}
