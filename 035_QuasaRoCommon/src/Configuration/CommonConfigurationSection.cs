/*
 * Binds the quasaro.common section of the classic config file and merges it with the app-setting
 * values held by the ApplicationSettings singleton into one QuasaRoCommonOptions object. The
 * section is read lazily on first access to Instance. ToOptions copies the object cache element,
 * its providers and micro cache flag, and nine app-setting values. ObjectCacheDefaultProviderType
 * turns the default provider name into that provider's type string, and returns null at the first
 * missing link.
 */
using System;
using System.Configuration;
using QuasaRo.Common.Configuration;
using QuasaRo.Common.Lib.Configuration;
using System.Net;

namespace QuasaRo.Common.Configuration
{
    /// <summary>
    /// Class representing the &lt;quasaro.common&gt; configuration section.
    /// Properties defined with <see cref="ConfigurationPropertyAttribute" /> attribute.
    /// </summary>
    public class CommonConfigurationSection : ConfigurationSectionWithAppSettingsBase
    {
        /// <summary>
        /// The factory runs on the first access to Instance, and every later access returns the
        /// same section object.
        /// </summary>
        private static readonly Lazy<CommonConfigurationSection> LazyInstance = new Lazy<CommonConfigurationSection>(ReadFromConfiguration<CommonConfigurationSection>);

        [Obsolete("Use dotnet standard configuration using QuasaRoCommonOptions class")]
        public static CommonConfigurationSection Instance => LazyInstance.Value;

        private const string ObjectCacheConfigurationName = "objectCache";

        public CommonConfigurationSection() : base("quasaro.common") { }

        [ConfigurationProperty(ObjectCacheConfigurationName)]
        public ObjectCacheConfigurationElement ObjectCache => (ObjectCacheConfigurationElement)base[ObjectCacheConfigurationName];

        /// <summary>
        /// Gets the type/name of the default object cache.
        /// </summary>
        public string ObjectCacheDefaultProviderType
        {
            get
            {
                if (ObjectCache == null)
                {
                    return null;
                }
                if (ObjectCache.DefaultProvider == null)
                {
                    return null;
                }
                if (ObjectCache.Providers == null)
                {
                    return null;
                }
                // ProviderSettingsCollection is indexed by provider name, so defaultProvider "mem"
                // selects the entry added with name "mem", or null when no entry has that name.
                ProviderSettings providerSettings = ObjectCache.Providers[ObjectCache.DefaultProvider];
                if (providerSettings == null)
                {
                    return null;
                }
                return providerSettings.Type;
            }
        }

        /// <summary>
        /// Creates <see cref="QuasaRoCommonOptions"/>
        /// </summary>

        public QuasaRoCommonOptions ToOptions()
        {
            // A fresh options object starts with its own initializer defaults, so anything the
            // section lacks keeps those defaults.
            var options = new QuasaRoCommonOptions();
            if (ObjectCache != null)
            {
                options.ObjectCache.DefaultProvider = ObjectCache.DefaultProvider;
                // Providers are copied in collection order with only Name and Type; any other
                // attributes on a provider entry are not carried over.
                foreach (ProviderSettings providerSetting in ObjectCache.Providers)
                {
                    var opt = new ProviderOptions()
                    {
                        Type = providerSetting.Type,
                        Name = providerSetting.Name
                    };
                    options.ObjectCache.Providers.Add(opt);
                }

                // Only Enabled crosses over, so CacheDuration and CleanupThreshold keep the
                // MicroCacheOptions defaults of 10 and 10000.
                if (ObjectCache.MicroCache != null)
                {
                    options.ObjectCache.MicroCache.Enabled = ObjectCache.MicroCache.Enabled;
                }
            }

            // These come from ApplicationSettings, so an APPSETTING_ environment variable or app
            // setting overrides the option default; each getter caches its first read.
            options.ApplicationInsightsDeveloperMode = ApplicationSettings.Instance.ApplicationInsightsDeveloperMode;
            options.ApplicationInsightsDisabled = ApplicationSettings.Instance.ApplicationInsightsDisabled;
            options.ApplicationInsightsEnableProfiling = ApplicationSettings.Instance.ApplicationInsightsEnableProfiling;
            options.LegacyUsernameIsValidIdentifier = ApplicationSettings.Instance.LegacyUsernameIsValidIdentifier;
            options.AuthSameSiteCookieMode = ApplicationSettings.Instance.AuthSameSiteCookieMode;
            options.IdentityPrefix = ApplicationSettings.Instance.IdentityPrefix;
            options.MediaRendererResourceServiceUrl = ApplicationSettings.Instance.MediaRendererResourceServiceUrl;
            options.SecurityProtocolType = ApplicationSettings.Instance.SecurityProtocolType;
            options.IdentityHandlerAuthKey = ApplicationSettings.Instance.IdentityHandlerAuthKey;

            return options;
        }
    }
}
