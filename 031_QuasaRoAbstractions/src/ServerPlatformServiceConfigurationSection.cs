/*
 * Configuration section that lists server platform providers and names the default one.
 */
using System.Configuration;

namespace QuasaRo.Abstractions
{
    public class ServerPlatformServiceConfigurationSection : ConfigurationSection
    {
        public const string DefaultProviderValue = "WindowsServerPlatformProvider";

        [ConfigurationProperty("providers")]
        public ProviderSettingsCollection Providers
        {
            get
            {
                // When no providers element is configured, an empty collection is created and
                // stored, so this property never returns null.
                var providersCollection = base["providers"] as ProviderSettingsCollection;
                if (providersCollection == null)
                {
                    providersCollection = new ProviderSettingsCollection();
                    base["providers"] = providersCollection;
                }
                return providersCollection;
            }
        }

        /// <summary>
        /// This DefaultValue is what ServerPlatformService reads by reflection as its last fallback
        /// for the provider name.
        /// </summary>
        [ConfigurationProperty("defaultProvider", DefaultValue = DefaultProviderValue)]
        public string DefaultProvider
        {
            get { return base["defaultProvider"] as string; }
            set { base["defaultProvider"] = value; }
        }
    }
}
