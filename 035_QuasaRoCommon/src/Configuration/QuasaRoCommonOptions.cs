/*
 * Holds the common settings bound from the "QuasaRo:Common" section, with the property
 * initializers as defaults for missing values. ReadFrom overwrites every property of this instance
 * with those of another instance through reflection. The legacy provider diffs against these same
 * defaults, so only legacy values that differ from them become configuration keys.
 */
using System;
using System.Net;
using QuasaRo.Common.Data;

namespace QuasaRo.Common.Configuration
{
    [Serializable]
    public class QuasaRoCommonOptions
    {
        public const string ConfigurationSectionName = "QuasaRo:Common";

        public ObjectCacheOptions ObjectCache { get; set; } = new ObjectCacheOptions();
        public bool ApplicationInsightsDeveloperMode { get; set; }
        public bool ApplicationInsightsDisabled { get; set; }
        public bool ApplicationInsightsEnableProfiling { get; set; }
        public bool LegacyUsernameIsValidIdentifier { get; set; } = true;
        public string AuthSameSiteCookieMode { get; set; }
        public string IdentityPrefix { get; set; } = "";
        public string MediaRendererResourceServiceUrl { get; set; } = "/";
        public SecurityProtocolType SecurityProtocolType { get; set; } = SecurityProtocolType.Tls12;
        public string IdentityHandlerAuthKey { get; set; }
        public MediaFormatOutputTypes DefaultMediaFormatOutputType { get; set; }

        /// <summary>
        /// Setting to enable debug logging.
        /// </summary>
        public bool EnableDebugLogging { get; set; } = true;

        /// <summary>
        /// Reads the configuration from a <see cref="QuasaRoCommonOptions"/> and sets default values if some settings are missing.
        /// </summary>
        public void ReadFrom(QuasaRoCommonOptions configOptions)
        {
            // A null argument becomes a fresh default instance, so ReadFrom(null) resets every
            // property to its initializer value.
            if (configOptions == null)
            {
                configOptions = new QuasaRoCommonOptions();
            }

            ConfigurationProviderUtil.CopyPropertyValues(configOptions, this);
        }
    }
}
