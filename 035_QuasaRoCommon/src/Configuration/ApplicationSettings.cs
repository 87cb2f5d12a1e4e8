using System;
using System.Configuration;
using System.Net;
using Microsoft.Extensions.Logging;
using QuasaRo.Common.Configuration;
using QuasaRo.Common.Data;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.Configuration;

namespace QuasaRo.Common.Configuration
{
    /// <summary>
    /// Legacy settings read from app settings. Each property reads its key on first get and caches
    /// the result until it is set or Reset clears it.
    /// </summary>
    [Obsolete("Use QuasaRoCommonOptions or QuasaRoCommonConfigUtil instead")]
    [Serializable]
    public class ApplicationSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// Created on first use through the Logger property.
        /// </summary>
        private static ILogger _logger;
        /// <summary>
        /// Backing field for Instance. It is created lazily without locking.
        /// </summary>
        private static ApplicationSettings _applicationSettings;
        const string IdentityPrefixKey = "iv:identityPrefix";

        /// <summary>
        /// Alternative setting key for IdentityPrefix, used when iv:identityPrefix is not set.
        /// </summary>
        private const string IdentityPrefixAltKey = "QuasaRo.Common.Security.DefaultClientSecurityManager.IdentityPrefix";

        const string AuthSameSiteCookieModeKey = "iv:authSameSiteCookieMode";

        private string _identityPrefix;
        const string LegacyUsernameIsValidIdentifierKey = "iv:legacyUsernameIsValidIdentifier";
        private bool? _legacyUsernameIsValidIdentifier;

        const string SecurityProtocolTypeKey = "iv:securityProtocolType";
        private string _configuredSecurityProtocolType;
        private SecurityProtocolType _securityProtocolType;
        private const string ApplicationInsightsPrefix = "iv:applicationInsights";
        internal const string DefaultMediaFormatOutputTypeKey = "iv:defaultMediaFormatOutputType";
        /// <summary>
        /// App setting name used to configure if Application Insights tracing is disabled or not.
        /// </summary>
        public const string ApplicationInsightsDisabledKey = ApplicationInsightsPrefix + "Disabled";
        private bool? _applicationInsightsDisabled;

        /// <summary>
        /// App setting name used to configure if Application Insights developer mode should be enabled or not.
        /// </summary>
        public const string ApplicationInsightsDeveloperModeKey = ApplicationInsightsPrefix + "DeveloperMode";
        private bool? _applicationInsightsDeveloperMode;

        /// <summary>
        /// App setting name used to configure if Application Insights profiling should be enabled or not.
        /// </summary>
        public const string ApplicationInsightsEnableProfilingKey = ApplicationInsightsPrefix + "EnableProfiling";
        private bool? _applicationInsightsEnableProfiling;
        private const string MediaRendererResourceServiceUrlKey = "iv:mediaRendererResourceServiceUrl";
        private string _mediaRendererResourceServiceUrl;
        private const string ServerPlatformServiceDefaultProviderKey = "iv:serverPlatformServiceDefaultProvider";
        private string _serverPlatformServiceDefaultProvider;
        private string _authSameSiteCookieMode;
        private bool _identityHandlerAuthKeyRead;
        private string _identityHandlerAuthKey;
        private MediaFormatOutputTypes? _mediaFormatOutputType;

        /// <summary>
        /// The logger is created on first use and then reused.
        /// </summary>
        private static ILogger Logger => _logger ?? (_logger = LogUtil.Logger<ApplicationSettings>());

        /// <summary>
        /// Singleton to access an instance of the settings class.
        /// </summary>
        public static ApplicationSettings Instance => _applicationSettings ?? (_applicationSettings = new ApplicationSettings());

        public string IdentityPrefix
        {
            // Tries the primary key, then the alternative key, then an empty string. Once read,
            // the value is never null and is cached.
            get => _identityPrefix ?? (_identityPrefix = GetAppSetting(IdentityPrefixKey) ?? GetAppSetting(IdentityPrefixAltKey) ?? string.Empty);
            set => _identityPrefix = value;
        }

        public bool LegacyUsernameIsValidIdentifier
        {
            // Defaults to true when the setting is missing or cannot be converted.
            get => _legacyUsernameIsValidIdentifier ?? (_legacyUsernameIsValidIdentifier = GetAppSettingAsBool(LegacyUsernameIsValidIdentifierKey, true)).GetValueOrDefault();
            set => _legacyUsernameIsValidIdentifier = value;
        }

        /// <summary>
        /// Specifies the security protocol for the ServicePointManager (.Net framework). Change this value if you want to test/use a specific type of TLS or SSL.
        /// </summary>
        public SecurityProtocolType SecurityProtocolType
        {
            get
            {
                // Reads the setting only while the cached string is empty. An unset setting is
                // therefore read again on every get.
                if (String.IsNullOrEmpty(_configuredSecurityProtocolType))
                {
                    _configuredSecurityProtocolType = GetAppSetting(SecurityProtocolTypeKey);
                    // Parsing ignores case. A value that fails to parse is logged and then falls
                    // through to the check below.
                    if (!String.IsNullOrEmpty(_configuredSecurityProtocolType) && !Enum.TryParse(_configuredSecurityProtocolType, true, out _securityProtocolType))
                    {
                        Logger?.LogWarning("Failed parsing appSetting iv:securityProtocolType value " + _configuredSecurityProtocolType);
                    }
                    // Zero means nothing usable was parsed, because TryParse leaves 0 on failure.
                    // The property then falls back to Tls12.
                    if (_securityProtocolType == 0)
                    {
                        _securityProtocolType = SecurityProtocolType.Tls12;
                    }
                }
                return _securityProtocolType;
            }
            set => _securityProtocolType = value;
        }

        /// <summary>
        /// Resets the settings instance. Needed when settings might change after logged in.
        /// </summary>
        public void Reset()
        {
            // Clears only these cached values. Their next get reads app settings again.
            _applicationInsightsDisabled = null;
            _applicationInsightsEnableProfiling = null;
            _mediaRendererResourceServiceUrl = null;
            _authSameSiteCookieMode = null;
            _mediaFormatOutputType = null;
        }

        /// <summary>
        /// App setting to control if Application Insights tracing will be enabled or not.
        /// </summary>
        public bool ApplicationInsightsDisabled
        {
            // Defaults to false when the setting is missing.
            get => _applicationInsightsDisabled ?? (_applicationInsightsDisabled = GetAppSettingAsBool(ApplicationInsightsDisabledKey)).GetValueOrDefault();
            set => _applicationInsightsDisabled = value;
        }

        /// <summary>
        /// In developer mode, event data is sent to application insights immediately rather than the default batch mode.
        /// This app setting determines if it should be enabled or not.
        /// </summary>
        public bool ApplicationInsightsDeveloperMode
        {
            get => _applicationInsightsDeveloperMode ?? (_applicationInsightsDeveloperMode = GetAppSettingAsBool(ApplicationInsightsDeveloperModeKey)).GetValueOrDefault();
            set => _applicationInsightsDeveloperMode = value;
        }

        /// <summary>
        /// App setting to control if Application Insights profiling will be enabled or not.
        /// </summary>
        public bool ApplicationInsightsEnableProfiling
        {
            get => _applicationInsightsEnableProfiling ?? (_applicationInsightsEnableProfiling = GetAppSettingAsBool(ApplicationInsightsEnableProfilingKey)).GetValueOrDefault();
            set => _applicationInsightsEnableProfiling = value;
        }

        /// <summary>
        /// Stringified application path. Needed when the applications loading media renderer resources are behind a  proxy or similar.
        /// </summary>
        public string MediaRendererResourceServiceUrl
        {
            // Defaults to "/" when the setting is missing.
            get => _mediaRendererResourceServiceUrl ?? (_mediaRendererResourceServiceUrl = GetAppSetting(MediaRendererResourceServiceUrlKey) ?? "/");
            set => _mediaRendererResourceServiceUrl = value;
        }

        /// <summary>
        /// The serverPlatformService provider to use instead of the section's defaultProvider;
        /// null when the app setting is missing.
        /// </summary>
        public string ServerPlatformServiceDefaultProvider
        {
            get => _serverPlatformServiceDefaultProvider ?? (_serverPlatformServiceDefaultProvider = GetAppSetting(ServerPlatformServiceDefaultProviderKey));
            set => _serverPlatformServiceDefaultProvider = value;
        }

        public string AuthSameSiteCookieMode
        {
            // Has no default. A missing setting stays null and is read again on every get.
            get => _authSameSiteCookieMode ?? (_authSameSiteCookieMode = GetAppSetting(AuthSameSiteCookieModeKey));
            set => _authSameSiteCookieMode = value;
        }

        /// <summary>
        /// Shared secret key for IdentityHandler. Resolved from the app setting QuasaRo_IdentityHandler_AuthKey.
        /// </summary>
        public string IdentityHandlerAuthKey
        {
            get
            {
                // Reads the app setting while the field is null. A missing key is read again on
                // the next get.
                if (_identityHandlerAuthKey == null && !_identityHandlerAuthKeyRead)
                {
                    _identityHandlerAuthKey = GetAppSetting("QuasaRo_IdentityHandler_AuthKey");
                }
                return _identityHandlerAuthKey;
            }
            set => _identityHandlerAuthKey = value;
        }

        /// <summary>
        /// App setting controlling the default media format output type
        /// </summary>
        public MediaFormatOutputTypes DefaultMediaFormatOutputType
        {
            // WebSafe is passed as the fallback value. The parsed result is cached.
            get => _mediaFormatOutputType ?? (_mediaFormatOutputType = (MediaFormatOutputTypes)EnumUtil.ParseValidEnum(typeof(MediaFormatOutputTypes), GetAppSetting(DefaultMediaFormatOutputTypeKey), MediaFormatOutputTypes.WebSafe)).GetValueOrDefault();
            set => _mediaFormatOutputType = value;
        }
        }
}
