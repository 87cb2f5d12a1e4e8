/*
 * JSON models for an instance descriptor and for the remote plugin configuration, which nests
 * QuasaRoSettings and InRiverSettings. Newtonsoft maps each property to the key named in its
 * JsonProperty attribute.
 */
using Newtonsoft.Json;

// ReSharper disable InconsistentNaming

namespace QuasaRo.InRiverPlugin.Common.Models
{
    public class InRiverInstance
    {
        [JsonProperty(PropertyName = "identifier")]
        public string Identifier { get; set; }

        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        [JsonProperty(PropertyName = "version")]
        public int Version { get; set; }

        [JsonProperty(PropertyName = "devEnv")]
        public bool DevelopmentEnvironment { get; set; }

    }

    public class InRiverPluginRemoteConfiguration
    {
        [JsonProperty(PropertyName = "quasaroSettings", Required = Required.Always)]
        public QuasaRoSettings QuasaRoSettings { get; set; }

        [JsonProperty(PropertyName = "inriverSettings", Required = Required.Always)]
        public InRiverSettings InRiverSettings { get; set; }

        /// <summary>
        /// Both sections are created here, so a configuration built in code never starts with null
        /// sections. During deserialization, Required.Always still throws if either key is missing
        /// or null in the JSON.
        /// </summary>
        public InRiverPluginRemoteConfiguration()
        {
            QuasaRoSettings = new QuasaRoSettings();
            InRiverSettings = new InRiverSettings();
        }

    }

    public class InRiverSettings
    {
        [JsonProperty(PropertyName = "serviceUrl")]
        public string ServiceUrl { get; set; }

        [JsonProperty(PropertyName = "apiKey")]
        public string ApiKey { get; set; }
    }
}
