/*
 * Holds the JSON record kept in a reference's MediaStorageValue and converts it to and from text.
 * Parse returns null for blank input or text that does not start with an object brace.
 */
using QuasaRo.Common.Serialization;

namespace QuasaRo.Core.Storage.Data
{
    public class StorageData
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "relativePath")]
        public string RelativePath { get; set; }

        public static StorageData Parse(string data)
        {
            if (string.IsNullOrWhiteSpace(data))
            {
                return null;
            }

            // Leading whitespace is ignored, so a padded JSON object still parses.
            if (data.Trim().StartsWith("{"))
            {
                return (StorageData) JsonConverter.Default.Deserialize(data, typeof(StorageData));
            }

            return null;

        }

        public string ToJson()
        {
            return JsonConverter.Default.Serialize(this);
        }
    }
}
