/*
 * Settings for the plugin: the reader service address and credentials, an optional timeout, an SDK
 * user whose changes are skipped, and two switches.
 */
namespace QuasaRo.Core.PlusProcessorPlugin.Configuration
{
    public class PluginConfiguration
    {
        public string ServiceUrl { get; set; }
        public string ClientKey { get; set; }
        public string ClientSecret { get; set; }

        public string IvrdSdkUser { get; set; }
        public int? Timeout { get; set; }

        public bool Debug { get; set; }

        public bool Activated { get; set; }

    }
}
