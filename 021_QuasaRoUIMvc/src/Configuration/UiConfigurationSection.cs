using System;
using System.Configuration;
using QuasaRo.Common.Lib.Configuration;

namespace QuasaRo.UI.Mvc.Configuration
{
    /// <summary>
    /// The &lt;quasaro.ui&gt; configuration section.
    /// </summary>
    public class UiConfigurationSection : ConfigurationSectionWithAppSettingsBase
    {
        private static readonly Lazy<UiConfigurationSection> LazyInstance = new Lazy<UiConfigurationSection>(ReadFromConfiguration<UiConfigurationSection>);

        public static UiConfigurationSection Instance => LazyInstance.Value;

        private const string DisableClientCacheName = "disableClientCache";

        public UiConfigurationSection() : base("quasaro.ui") { }

        /// <summary>
        /// When true the UI's client cache (categories) is read anew on each request.
        /// </summary>
        [ConfigurationProperty(DisableClientCacheName, DefaultValue = false)]
        public bool DisableClientCache => (bool)base[DisableClientCacheName];
    }
}
