/*
 * Configuration provider and source in one that feeds the legacy XML section into the newer
 * configuration system. Load converts ClientConfigurationSection.Instance to options. It stores as
 * Data what CreateDiffDictionary builds from the section name, a default-constructed instance and
 * the loaded one.
 */
using QuasaRo.Common.Configuration;
using Microsoft.Extensions.Configuration;

namespace QuasaRo.Client.Configuration
{
    public class QuasaRoClientOptionsLegacyConfigurationProvider : ConfigurationProvider, IConfigurationSource
    {
        /// <summary>
        /// Loads (or reloads) the data for this provider.
        /// </summary>
        public override void Load()
        {
            var settings = ClientConfigurationSection.Instance.ToOptions();
            var emptySettings = new QuasaRoClientOptions();

            Data = ConfigurationProviderUtil.CreateDiffDictionary(QuasaRoClientOptions.ConfigurationSectionName, emptySettings, settings);
        }

        /// <summary>
        /// Returns itself, so adding this object as a source registers the same instance as the
        /// provider.
        /// </summary>
        public IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            return this;
        }
    }
}
