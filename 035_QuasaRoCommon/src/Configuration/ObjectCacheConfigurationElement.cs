/*
 * Maps the objectCache element: a providers collection, the default provider's name and a nested
 * microCache element. The as casts yield null instead of throwing if the stored value has another
 * type, and CommonConfigurationSection looks DefaultProvider up in Providers by name.
 */
using System.Configuration;
using QuasaRo.Common.Configuration;

namespace QuasaRo.Common.Configuration
{
    public class ObjectCacheConfigurationElement : ConfigurationElement
    {
        private const string ProvidersName = "providers";
        private const string DefaultProviderName = "defaultProvider";
        private const string MicroCacheName = "microCache";

        [ConfigurationProperty("providers")]
        public ProviderSettingsCollection Providers => base[ProvidersName] as ProviderSettingsCollection;

        [ConfigurationProperty("defaultProvider")]
        public string DefaultProvider
        {
            get => base[DefaultProviderName] as string;
            set => base[DefaultProviderName] = value;
        }

        /// <summary>
        /// MicroCache configuration subsection.
        /// </summary>
        [ConfigurationProperty("microCache")]
        public MicroCacheConfigurationElement MicroCache => base[MicroCacheName] as MicroCacheConfigurationElement;
    }
}
