/*
 * Gives the two storage type names, LOCAL and REMOTE, as string constants.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace QuasaRo.Vidispine.Common.Data
{
    [JsonConverter(typeof(StringEnumConverter))]
    public static class StorageType
    {
        public const string LOCAL = "LOCAL";
        public const string REMOTE = "REMOTE";
    }
}
