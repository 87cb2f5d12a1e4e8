/*
 * Feeds values from the classic config section and app settings into
 * Microsoft.Extensions.Configuration. Load converts them to options and keeps only the keys that
 * differ from a default options object, so unchanged defaults produce no keys. Build returns this
 * same instance as its provider.
 */
using Microsoft.Extensions.Configuration;

namespace QuasaRo.Common.Configuration
{
    /// <summary>
    /// For use of the old app settings and shell configuration sections.
    /// </summary>
    public class QuasaRoCommonOptionsLegacyConfigurationProvider : ConfigurationProvider, IConfigurationSource
    {
        public override void Load()
        {
            var configOptions = CommonConfigurationSection.Instance.ToOptions();

            var defaultOptions = new QuasaRoCommonOptions();
            Data = ConfigurationProviderUtil.CreateDiffDictionary(QuasaRoCommonOptions.ConfigurationSectionName, defaultOptions, configOptions);
        }

        #region Implementation of IConfigurationSource

        public IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            return this;
        }

        #endregion

    }
}
