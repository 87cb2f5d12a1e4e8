/*
 * Exposes typed application settings read from app-setting keys that start with "iv:", loading
 * each one on first read and keeping it in a private field. Each getter checks its backing field
 * and calls a base-class helper only when that field holds no value. The helper is GetAppSetting,
 * or a bool, int or long variant that takes a fallback default. The getter may then convert or
 * bound the result before storing it. Setters write the backing field directly, so a value set in
 * code wins over configuration until Reset clears the cached values it names. One shared object is
 * reached through Instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using QuasaRo.Common.Extensions;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.Core.Configuration
{
    /// <summary>
    /// application settings cannot exist together with sections, so this class handles the general application settings
    /// </summary>
    public class ApplicationSettings : QuasaRo.Common.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Logger for the two settings whose bad values are reported: a token lifetime below 1 and
        /// an embed options string that cannot be parsed.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(ApplicationSettings));

        /// <summary>
        /// Keys looked up by the getters below; the text, including the "iv:" prefix, must match
        /// the key written in configuration.
        /// </summary>
        const string IsReadOnlyKey = "iv:readOnly";
        const string CachePrefixKey = "iv:cachePrefix";
        const string UseLeadtoolsConversionLockKey = "iv:useLeadtoolsConversionLock";
        const string SetupEnabledForNonAdminsKey = "iv:setupEnabledForNonAdmins";
        const string AzureLocalCacheFolderKey = "iv:azureLocalCacheFolder";
        const string AzureLocalCacheSizeLimitKey = "iv:azureLocalCacheSizeLimit";
        const string CalculateContentHashOnUploadContentSizeLimitKey = "iv:calculateContentHashOnUploadContentSizeLimitKey";
        const string MediaExpireMinutesKey = "iv:mediaExpireMinutes";
        const string DatabaseCommandTimeoutKey = "iv:databaseCommandTimeout";
        const string SearchPageSizeKey = "iv:searchPageSize";
        const string DisableJobEngineKey = "iv:disableJobEngine";
        const string ThreadPoolMinWorkersKey = "iv:threadPoolMinWorkers";
        const string ThreadPoolMinIocpKey = "iv:threadPoolMinIocp";
        const string TrashcanDeleteThresholdKey = "iv:trashcanDeleteThresholdSeconds";
        const string EnableXmpAnalysisKey = "iv:enableXmpAnalysis";
        const string CleanUpJobThrottleKey = "iv:cleanUpJobThrottleMilliSeconds";
        const string HostManagementServerKey = "iv:hostManagementServer";
        const string OAuthRefreshTokenExpirationHoursKey = "iv:oAuthRefreshTokenExpirationHours";
        const string FfProbePathKey = "iv:ffProbePath";
        const string EditVideoTextConfigJsonKey = "iv:editVideoTextConfigJson";
        const string AutoRestartOnStartupFailureTimeoutKey = "iv:autoRestartOnStartupFailureTimeout";
        const string SecurityManagerFactoryConfigurationKey = "iv:securityManagerFactoryConfiguration";
        const string SystemFormatMaxCountKey = "iv:systemFormatMaxCount";
        /// <summary>
        /// Public, unlike the other keys, so code outside this class can refer to the same setting.
        /// </summary>
        public const string DatabaseDetailedLoggingKey = "iv:databaseDetailedLogging";
        const string SearchIndexBatchSizeKey = "iv:searchIndexBatchSize";
        const string MigrationJobTempFolderKey = "iv:migrationJobTempFolder";
        const string DefaultEmbedRendererOptionsKey = "iv:DefaultEmbedRendererOptions";

        /// <summary>
        /// Backing field for Instance; null until the first read.
        /// </summary>
        static ApplicationSettings _applicationSettings;

        /// <summary>
        /// For the nullable caches below, null means "not yet read"; a value read from
        /// configuration or assigned through a setter stays until Reset sets the field back to
        /// null.
        /// </summary>
        bool? _isReadOnly;
        bool? _useLeadtoolsConversionLock;
        string _cachePrefix;
        bool? _setupEnabledForNonAdmins;
        string _hostManagementServer;

        public const int DefaultOAuthRefreshTokenExpirationHours = 168;
        /// <summary>
        /// A plain int, so its default 0 stands for "not loaded"; the getter treats any value below
        /// 1 as unset and reads configuration again.
        /// </summary>
        int _oAuthRefreshTokenExpirationHours;

        string _azureLocalCacheFolder;

        long? _azureLocalCacheSizeLimit;
        TimeSpan? _mediaExpire;
        long? _calculateContentHashOnUploadContentSizeLimit;
        int? _databaseCommandTimeout;
        int? _searchPageSize;
        bool? _disableJobEngine;
        int? _threadPoolMinWorkers;
        int? _threadPoolMinIocp;
        TimeSpan? _trashcanDeleteThreshold;
        int? _cleanUpJobThrottle;
        bool? _enableXmpAnalysis;
        string _ffProbePath;
        string _editVideoTextSettingsJson;
        TimeSpan? _autoRestartOnStartupFailureTimeout;
        /// <summary>
        /// Fallback when the auto-restart key is absent: 120 seconds, which is two minutes.
        /// </summary>
        private const int DefaultAutoRestartOnStartupFailureTimeoutSeconds = 120;

        string _securityManagerFactoryConfiguration;
        int? _systemFormatMaxCount;
        bool? _databaseDetailedLogging;

        int? _searchIndexBatchSize;
        string _migrationJobTempFolder;

        /// <summary>
        /// Null until first read; the getter always replaces null with a dictionary, so it never
        /// returns null.
        /// </summary>
        IDictionary<string, string> _defaultEmbedRendererOptions;

        public ApplicationSettings() : base((NameValueCollection)null)
        {
        }

        public static ApplicationSettings Instance
        {
            // Created on the first read and reused by every later read; cached values are
            // refreshed through Reset on this object, not by replacing it.
            get { return _applicationSettings ?? (_applicationSettings = new ApplicationSettings()); }
        }

        public bool IsReadOnly
        {
            get
            {
                // The same pattern repeats in the flag, number and time properties below; the
                // second argument to the helper is the fallback, here false.
                if (_isReadOnly == null)
                {
                    var value = GetAppSettingAsBool(IsReadOnlyKey, false);
                    _isReadOnly = value;
                }
                return _isReadOnly.Value;
            }
            // A value assigned here overrides configuration until Reset discards it.
            set { _isReadOnly = value; }
        }

        public bool UseLeadtoolsConversionLock
        {
            get
            {
                if (_useLeadtoolsConversionLock == null)
                {
                    var value = GetAppSettingAsBool(UseLeadtoolsConversionLockKey, false);
                    _useLeadtoolsConversionLock = value;
                }
                return _useLeadtoolsConversionLock.Value;
            }
            set { _useLeadtoolsConversionLock = value; }
        }

        public string CachePrefix
        {
            get
            {
                if (_cachePrefix == null)
                {
                    // A missing setting is stored as an empty string, so later reads skip the
                    // lookup; assigning null through the setter forces a fresh lookup.
                    var value = GetAppSetting(CachePrefixKey) ?? string.Empty;
                    _cachePrefix = value;
                }
                return _cachePrefix;
            }
            set { _cachePrefix = value; }
        }

        public bool SetupEnabledForNonAdmins
        {
            get
            {
                if (_setupEnabledForNonAdmins == null)
                {
                    var value = GetAppSettingAsBool(SetupEnabledForNonAdminsKey, false);
                    _setupEnabledForNonAdmins = value;
                }
                return _setupEnabledForNonAdmins.Value;
            }
            set { _setupEnabledForNonAdmins = value; }
        }

        public string HostManagementServer
        {
            // If the lookup gives null, the field stays null and every get repeats the lookup
            // until a value is found or set.
            get { return _hostManagementServer = _hostManagementServer ?? GetAppSetting(HostManagementServerKey); }
            set { _hostManagementServer = value; }
        }

        public int OAuthRefreshTokenExpirationHours
        {
            get
            {
                // The initial 0 and any non-positive value assigned through the setter both count
                // as unset here.
                if (_oAuthRefreshTokenExpirationHours < 1)
                {
                    var configuredValue = GetAppSettingAsInt(OAuthRefreshTokenExpirationHoursKey, DefaultOAuthRefreshTokenExpirationHours);
                    // Example: a configured 0 or -24 is logged and replaced with 168 hours, which
                    // is seven days; a missing key yields 168 straight from the helper's fallback.
                    if (configuredValue < 1)
                    {
                        Log.Error($"Configured appSettings value {OAuthRefreshTokenExpirationHoursKey} has an invalid value ({configuredValue}<0). Reverting to default value ({DefaultOAuthRefreshTokenExpirationHours} hours)");
                        configuredValue = DefaultOAuthRefreshTokenExpirationHours;
                    }
                    _oAuthRefreshTokenExpirationHours = configuredValue;
                }
                return _oAuthRefreshTokenExpirationHours;
            }
            set { _oAuthRefreshTokenExpirationHours = value; }
        }

        public string AzureLocalCacheFolder
        {
            // Same retry-on-null behaviour as HostManagementServer.
            get { return _azureLocalCacheFolder = _azureLocalCacheFolder ?? GetAppSetting(AzureLocalCacheFolderKey); }
            set { _azureLocalCacheFolder = value; }
        }

        public long AzureLocalCacheSizeLimit
        {
            get
            {
                if (_azureLocalCacheSizeLimit == null)
                {
                    var value = GetAppSettingAsLong(AzureLocalCacheSizeLimitKey, 0L);
                    _azureLocalCacheSizeLimit = value;
                }
                return _azureLocalCacheSizeLimit.Value;
            }
            set { _azureLocalCacheSizeLimit = value; }
        }

        /// <summary>
        /// default 1 year (=525600 minutes)
        /// </summary>
        public TimeSpan MediaExpire
        {
            get
            {
                if (_mediaExpire == null)
                {
                    // Configured in minutes; for example 1440 gives one day, and the fallback
                    // 525600 is 365 × 24 × 60.
                    var value = TimeSpan.FromMinutes(GetAppSettingAsInt(MediaExpireMinutesKey, 525600));
                    _mediaExpire = value;
                }
                return _mediaExpire.Value;
            }
            set { _mediaExpire = value; }
        }

        public long CalculateContentHashOnUploadContentSizeLimit
        {
            get
            {
                if (_calculateContentHashOnUploadContentSizeLimit == null)
                {
                    // The fallback 52428800 equals 50 × 1024 × 1024.
                    var value = GetAppSettingAsLong(CalculateContentHashOnUploadContentSizeLimitKey, 52428800L);
                    _calculateContentHashOnUploadContentSizeLimit = value;
                }
                return _calculateContentHashOnUploadContentSizeLimit.Value;
            }
            set { _calculateContentHashOnUploadContentSizeLimit = value; }
        }

        public int DatabaseCommandTimeout
        {
            get
            {
                if (_databaseCommandTimeout == null)
                {
                    // The raw integer is cached as it is, with no unit conversion, unlike
                    // MediaExpire and TrashcanDeleteThreshold.
                    var value = GetAppSettingAsInt(DatabaseCommandTimeoutKey, 3600);
                    _databaseCommandTimeout = value;
                }
                return _databaseCommandTimeout.Value;
            }
            set { _databaseCommandTimeout = value; }
        }

        public int SearchPageSize
        {
            get
            {
                if (_searchPageSize == null)
                {
                    var value = GetAppSettingAsInt(SearchPageSizeKey, 50);
                    _searchPageSize = value;
                }
                return _searchPageSize.Value;
            }
            set { _searchPageSize = value; }
        }

        public bool DisableJobEngine
        {
            get
            {
                if (_disableJobEngine == null)
                {
                    var value = GetAppSettingAsBool(DisableJobEngineKey, false);
                    _disableJobEngine = value;
                }
                return _disableJobEngine.Value;
            }
            set { _disableJobEngine = value; }
        }

        public int ThreadPoolMinWorkers
        {
            get
            {
                if (_threadPoolMinWorkers == null)
                {
                    // Fallbacks are 200 here and 50 for ThreadPoolMinIocp; this class only reads
                    // and caches them and does not apply them to the thread pool.
                    var value = GetAppSettingAsInt(ThreadPoolMinWorkersKey, 200);
                    _threadPoolMinWorkers = value;
                }
                return _threadPoolMinWorkers.Value;
            }
            set { _threadPoolMinWorkers = value; }
        }

        public int ThreadPoolMinIocp
        {
            get
            {
                if (_threadPoolMinIocp == null)
                {
                    var value = GetAppSettingAsInt(ThreadPoolMinIocpKey, 50);
                    _threadPoolMinIocp = value;
                }
                return _threadPoolMinIocp.Value;
            }
            set { _threadPoolMinIocp = value; }
        }

        /// <summary>
        /// default = 1 month
        /// </summary>
        public TimeSpan TrashcanDeleteThreshold
        {
            get
            {
                if (_trashcanDeleteThreshold == null)
                {
                    // The fallback 0 means an absent key acts like a zero or negative one and
                    // keeps the 30-day default; for example 86400 gives one day and 0 gives 30
                    // days.
                    var deleteThreshold = GetAppSettingAsInt(TrashcanDeleteThresholdKey, 0);
                    var threshold = TimeSpan.FromDays(30);
                    if (deleteThreshold > 0)
                    {
                        threshold = TimeSpan.FromSeconds(deleteThreshold);
                    }
                    _trashcanDeleteThreshold = threshold;
                }
                return _trashcanDeleteThreshold.Value;
            }
            set { _trashcanDeleteThreshold = value; }
        }

        public int CleanUpJobThrottle
        {
            get
            {
                if (_cleanUpJobThrottle == null)
                {
                    // Fallback 1500; the key's text names milliseconds, but the value is cached as
                    // a plain int.
                    var value = GetAppSettingAsInt(CleanUpJobThrottleKey, 1500);
                    _cleanUpJobThrottle = value;
                }
                return _cleanUpJobThrottle.Value;
            }
            set { _cleanUpJobThrottle = value; }
        }

        public bool EnableXmpAnalysis
        {
            get
            {
                if (_enableXmpAnalysis == null)
                {
                    // Unlike the other flags, this one is true when the key is absent.
                    var value = GetAppSettingAsBool(EnableXmpAnalysisKey, true);
                    _enableXmpAnalysis = value;
                }
                return _enableXmpAnalysis.Value;
            }
            set { _enableXmpAnalysis = value; }
        }

        public string FfProbePath
        {
            get
            {
                _ffProbePath = _ffProbePath ?? GetAppSetting(FfProbePathKey);

                return _ffProbePath;
            }
            set { _ffProbePath = value; }
        }

        public string EditVideoTextSettingsJson
        {
            get
            {
                if (_editVideoTextSettingsJson == null)
                {
                    // When the key is absent, a default JSON text is built from an anonymous
                    // object listing six language codes under a Languages property, serialized by
                    // the camel-case converter.
                    var value = GetAppSetting(EditVideoTextConfigJsonKey)
                        ?? QuasaRo.Common.Serialization.JsonConverter.CamelCase.Serialize(new { Languages = new[] { "en", "sv", "no", "da", "fi", "de" } })
;
                    _editVideoTextSettingsJson = value;
                }
                return _editVideoTextSettingsJson;
            }
            set { _editVideoTextSettingsJson = value; }
        }

        public TimeSpan AutoRestartOnStartupFailureTimeout
        {
            get
            {
                // special setting with zero setting is "disabled"!
                if (_autoRestartOnStartupFailureTimeout == null)
                {
                    var seconds = GetAppSettingAsInt(AutoRestartOnStartupFailureTimeoutKey, DefaultAutoRestartOnStartupFailureTimeoutSeconds);
                    // Example: the default 120 gives two minutes; 0 or -10 both give
                    // TimeSpan.Zero.
                    _autoRestartOnStartupFailureTimeout = seconds < 1 ? TimeSpan.Zero : TimeSpan.FromSeconds(seconds);
                }
                return _autoRestartOnStartupFailureTimeout.Value;
            }
            set
            {
                _autoRestartOnStartupFailureTimeout = value;
            }
        }

        public string SecurityManagerFactoryConfiguration
        {
            get
            {
                if (_securityManagerFactoryConfiguration == null)
                {
                    // An absent key is cached as the empty string so the lookup runs only once.
                    _securityManagerFactoryConfiguration = GetAppSetting(SecurityManagerFactoryConfigurationKey) ?? string.Empty;
                }
                // Callers get null for both an absent and an empty setting, never the empty
                // string.
                return string.IsNullOrEmpty(_securityManagerFactoryConfiguration) ? null : _securityManagerFactoryConfiguration;
            }
            set { _securityManagerFactoryConfiguration = value; }
        }

        /// <summary>
        /// default = 0
        /// </summary>
        public int SystemFormatMaxCount
        {
            get
            {
                if (_systemFormatMaxCount == null)
                {
                    var value = GetAppSettingAsInt(SystemFormatMaxCountKey, 0);
                    _systemFormatMaxCount = value;
                }
                return _systemFormatMaxCount.Value;
            }
            set { _systemFormatMaxCount = value; }
        }

        public bool DatabaseDetailedLogging
        {
            get
            {
                if (_databaseDetailedLogging == null)
                {
                    var value = GetAppSettingAsBool(DatabaseDetailedLoggingKey, false);
                    _databaseDetailedLogging = value;
                }
                return _databaseDetailedLogging.Value;
            }
            set { _databaseDetailedLogging = value; }
        }

        /// <summary>
        /// default = 250
        /// </summary>
        public int SearchIndexBatchSize
        {
            get
            {
                if (_searchIndexBatchSize == null)
                {
                    var value = GetAppSettingAsInt(SearchIndexBatchSizeKey, 250);
                    _searchIndexBatchSize = value;
                }
                return _searchIndexBatchSize.Value;
            }
            set { _searchIndexBatchSize = value; }
        }

        public string MigrationJobTempFolder
        {
            get { return _migrationJobTempFolder = _migrationJobTempFolder ?? GetAppSetting(MigrationJobTempFolderKey); }
            set { _migrationJobTempFolder = value; }
        }

        public IDictionary<string, string> DefaultEmbedRendererOptions
        {
            get
            {
                if (_defaultEmbedRendererOptions == null)
                {
                    // parse key/value pairs in app setting
                    string optionSettingValue = GetAppSetting(DefaultEmbedRendererOptionsKey);
                    // The expected format is semicolon-separated name=value pairs, for example
                    // "width=800;autoplay=true" gives two entries; RemoveEmptyEntries drops the
                    // empty segments left by ";;" or a trailing ";".
                    if (!string.IsNullOrEmpty(optionSettingValue))
                    {
                        try
                        {
                            // A segment without '=' makes split[1] throw, and a repeated name
                            // makes ToDictionary throw; both go to the catch, which keeps an empty
                            // dictionary and drops every pair.
                            _defaultEmbedRendererOptions = optionSettingValue.Split(new []{';'}, StringSplitOptions.RemoveEmptyEntries)
                                .Select(part => part.Split('='))
                                .ToDictionary(split => split[0], split => split[1]);
                        }
                        catch (Exception e)
                        {
                            Log.Error("Failed to parse iv:DefaultEmbedRendererOptions", e);
                            _defaultEmbedRendererOptions = new Dictionary<string, string>();
                        }
                    }
                    else
                    {
                        _defaultEmbedRendererOptions = new Dictionary<string, string>();
                    }
                }
                return _defaultEmbedRendererOptions;
            }
            set { _defaultEmbedRendererOptions = value; }
        }

        /// <summary>
        /// Restores the not-yet-read state without reading anything; new values are fetched only
        /// when the getters are next called.
        /// </summary>
        public void Reset()
        {
            QuasaRoCommonConfigUtil.Options = null;

            _isReadOnly = null;
            _cachePrefix = null;
            _useLeadtoolsConversionLock = null;
            _setupEnabledForNonAdmins = null;
            _azureLocalCacheSizeLimit = null;
            _azureLocalCacheFolder = null;
            _calculateContentHashOnUploadContentSizeLimit = null;
            _mediaExpire = null;
            _databaseCommandTimeout = null;
            _searchPageSize = null;
            _disableJobEngine = null;
            _threadPoolMinWorkers = null;
            _threadPoolMinIocp = null;
            _trashcanDeleteThreshold = null;
            // Cleared like the others, so after Reset this property reads configuration again.
            _enableXmpAnalysis = null;
            _cleanUpJobThrottle = null;
            _hostManagementServer = null;
            _ffProbePath = null;
            _editVideoTextSettingsJson = null;
            _autoRestartOnStartupFailureTimeout = null;
            _securityManagerFactoryConfiguration = null;
            _systemFormatMaxCount = null;
            _databaseDetailedLogging = null;
            _searchIndexBatchSize = null;
            _migrationJobTempFolder = null;
            _defaultEmbedRendererOptions = null;
        }
    }
}
