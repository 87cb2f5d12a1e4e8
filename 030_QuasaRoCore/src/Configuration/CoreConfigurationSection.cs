/*
 * Exposes settings of the "quasaro.core" configuration section, most of them read by key from the
 * section's app settings. Instance loads the shared object through ReadFromConfiguration on first
 * access, and its setter can replace that object. Flags and numbers are parsed on first read and
 * held in nullable fields, and the metadata element is cached the same way. The folder and
 * MIME-type strings are read from AppSettings on every call. UploadFolder and ZipArchiveFolder
 * write back through ReplaceApplicationSettingValue.
 */
using System;
using System.Configuration;
using QuasaRo.Common.Configuration;
using QuasaRo.Common.Lib.Configuration;

namespace QuasaRo.Core.Configuration
{
    /// <summary>
    /// Reads the "quasaro.core" configuration section and its app settings, caching each parsed
    /// value until Reset.
    /// </summary>
    public class CoreConfigurationSection : ConfigurationSectionWithAppSettingsBase
    {
        /// <summary>
        /// Keys shared by the getter and setter of UploadFolder and ZipArchiveFolder, so both sides
        /// use the same entry.
        /// </summary>
        private const string UploadFolderName = "UploadFolder";
        private const string ZipArchiveFolderName = "ZipArchiveFolder";

        private static CoreConfigurationSection _instance;

        /// <summary>
        /// Null means "not yet parsed"; each getter fills its field once and Reset clears it.
        /// </summary>
        bool? _disableShadowCopy;

        bool? _loadBalancingEnabled;
        bool? _loadBalancingDisableCertificateValidation;
        int? _loadBalancingQueuePollInterval;

        bool? _disableRepositoryCache;
        bool? _excludeNullMediaConversionsInMediaQueries;
        bool? _disableAuthenticationCheckOnInternalMedia;
        int? _serviceHostTimeout;

        int? _maxConversionConcurrency;

        byte? _defaultImageCompression;

        private const int DefaultImageCompressionValue = 88;

        public static CoreConfigurationSection Instance
        {
            // Built by ReadFromConfiguration the first time it is read; assigning Instance
            // replaces that object, and assigning null makes the next read load the section again.
            get { return _instance ?? (_instance = ReadFromConfiguration<CoreConfigurationSection>()); }
            set { _instance = value; }
        }

        public string ShadowCopyFolder
        {
            // Not cached: each call reads AppSettings directly, so no Reset is needed for it.
            get { return AppSettings["ShadowCopyFolder"]; }
        }

        public bool DisableShadowCopy
        {
            get
            {
                if (_disableShadowCopy == null)
                {
                    // Parsed once; Reset makes the next get parse it again.
                    _disableShadowCopy = this.GetAppSettingAsBool("DisableShadowCopy");
                }
                return _disableShadowCopy.Value;
            }
        }

        public string UploadFolder
        {
            // Uncached: the getter reads AppSettings on each call, and the setter passes the new
            // value to ReplaceApplicationSettingValue under the same key.
            get { return AppSettings[UploadFolderName]; }
            set { ReplaceApplicationSettingValue(UploadFolderName, value); }
        }

        public string ZipFilePrefix
        {
            // A fixed prefix that does not come from configuration.
            get { return "IVArchive_"; }
        }

        public string ZipArchiveFolder
        {
            get { return AppSettings[ZipArchiveFolderName]; }
            set { ReplaceApplicationSettingValue(ZipArchiveFolderName, value); }
        }

        public string LeadToolsIncludeMimeTypes
        {
            get { return AppSettings["LeadTools_IncludeMimeTypes"]; }
        }

        public string LeadToolsExcludeMimeTypes
        {
            get { return AppSettings["LeadTools_ExcludeMimeTypes"]; }
        }

        [ConfigurationProperty("metadata", IsRequired = false)]
        public MetadataConfigurationElement Metadata
        {
            // Uses the configured "metadata" element, or a new default element when the section
            // has none, and caches whichever it gets in _metadata, which Reset clears.
            get { return _metadata = _metadata ?? (base["metadata"] as MetadataConfigurationElement ?? new MetadataConfigurationElement()); }
        }

        MetadataConfigurationElement _metadata;

        [Obsolete("Only used in QuasaRo 4, will be removed in next major version")]
        public bool LoadBalancingEnabled
        {
            get
            {
                if (_loadBalancingEnabled == null)
                {
                    _loadBalancingEnabled = this.GetAppSettingAsBool("LoadBalancingEnabled");
                }
                return _loadBalancingEnabled.Value;
            }
        }

        [Obsolete("Only used in QuasaRo 4, will be removed in next major version")]
        public bool LoadBalancingDisableCertificateValidation
        {
            get
            {
                if (_loadBalancingDisableCertificateValidation == null)
                {
                    _loadBalancingDisableCertificateValidation = this.GetAppSettingAsBool("LoadBalancingDisableCertificateValidation");
                }
                return _loadBalancingDisableCertificateValidation.Value;
            }
        }

        [Obsolete("Only used in QuasaRo 4, will be removed in next major version")]
        public int LoadBalancingQueuePollInterval
        {
            get
            {
                if (_loadBalancingQueuePollInterval == null)
                {
                    // Fallback 500 when the key is absent.
                    _loadBalancingQueuePollInterval = GetAppSettingAsInt("LoadBalancingQueuePollInterval", 500);
                }
                return _loadBalancingQueuePollInterval.Value;
            }
        }

        public bool DisableRepositoryCache
        {
            get
            {
                if (_disableRepositoryCache == null)
                {
                    _disableRepositoryCache = this.GetAppSettingAsBool("DisableRepositoryCache");
                }
                return _disableRepositoryCache.Value;
            }
            // A value assigned here overrides the configured flag until Reset.
            set { _disableRepositoryCache = value; }
        }

        public bool ExcludeNullMediaConversionsInMediaQueries
        {
            get
            {
                if (_excludeNullMediaConversionsInMediaQueries == null)
                {
                    _excludeNullMediaConversionsInMediaQueries = this.GetAppSettingAsBool("ExcludeNullMediaConversionsInMediaQueries");
                }
                return _excludeNullMediaConversionsInMediaQueries.Value;
            }
            set { _excludeNullMediaConversionsInMediaQueries = value; }
        }

        public bool DisableAuthenticationCheckOnInternalMedia
        {
            get
            {
                if (_disableAuthenticationCheckOnInternalMedia == null)
                {
                    _disableAuthenticationCheckOnInternalMedia = this.GetAppSettingAsBool("DisableAuthenticationCheckOnInternalMedia");
                }
                return _disableAuthenticationCheckOnInternalMedia.Value;
            }
            set { _disableAuthenticationCheckOnInternalMedia = value; }
        }

        [Obsolete("Only used in QuasaRo 4, will be removed in next major version")]
        public int ServiceHostTimeout
        {
            get
            {
                if (_serviceHostTimeout == null)
                {
                    // Fallback 60000 when the key is absent.
                    _serviceHostTimeout = GetAppSettingAsInt("ServiceHostTimeout", 60000);
                }
                return _serviceHostTimeout.Value;
            }
        }

        public int MaxConversionConcurrency
        {
            get
            {
                if (_maxConversionConcurrency == null)
                {
                    // Fallback 4 when absent; the setter overrides it until Reset.
                    _maxConversionConcurrency = GetAppSettingAsInt("MaxConversionConcurrency", 4);
                }
                return _maxConversionConcurrency.Value;
            }
            set { _maxConversionConcurrency = value; }
        }

        public byte DefaultImageCompression
        {
            get
            {
                if (_defaultImageCompression == null)
                {
                    // default 88
                    _defaultImageCompression = (byte) GetAppSettingAsInt("DefaultImageCompression", DefaultImageCompressionValue);
                    if (_defaultImageCompression > 100)
                        _defaultImageCompression = 100;
                }
                return _defaultImageCompression ?? DefaultImageCompressionValue;
            }
        }

        /// <summary>
        /// Binds this class to the "quasaro.core" section name.
        /// </summary>
        public CoreConfigurationSection() : base("quasaro.core") { }

        public void Reset()
        {
            // Clears every nullable cache and the metadata element; the string properties read
            // AppSettings directly and hold nothing to clear.
            _defaultImageCompression = null;
            _disableAuthenticationCheckOnInternalMedia = null;
            _disableRepositoryCache = null;
            _disableShadowCopy = null;
            _excludeNullMediaConversionsInMediaQueries = null;
            _loadBalancingDisableCertificateValidation = null;
            _loadBalancingEnabled = null;
            _loadBalancingQueuePollInterval = null;

            _maxConversionConcurrency = null;
            _serviceHostTimeout = null;

            _metadata = null;
        }
    }
}
