/*
 * Legacy XML configuration section for the client. It exposes endpoint, authentication and
 * client-cache elements plus several values kept in app settings, and converts them all into
 * QuasaRoClientOptions. Setters update both the cached field and the app setting through
 * ReplaceApplicationSettingValue. The two URL getters let ApplicationSettings.Instance.ExternalUrl
 * override any stored value. ReadFromXmlFile and SaveToXmlFile load and store the section as a
 * standalone XML file under the element name quasaro.client.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text;
using System.Xml;
using QuasaRo.Common;
using QuasaRo.Common.Lib.Configuration;

namespace QuasaRo.Client.Configuration
{
    /// <summary>
    /// Reads the older XML settings element and turns it into QuasaRoClientOptions through
    /// ToOptions. Values from app settings are read once on first access and then cached in the
    /// fields below.
    /// </summary>
    [Obsolete("Not used anymore")]
    public class ClientConfigurationSection : ConfigurationSectionWithAppSettingsBase
    {
        private const string AuthenticationPropertyName = "authentication";
        private const string QuasaRoCorePropertyName = "quasaRoCore";
        /// <summary>
        /// Public key names in app settings for the values read by the properties below.
        /// </summary>
        public const string DefaultMediaUrlBaseName = "defaultMediaUrlBase";
        public const string DefaultPublishedMediaUrlBaseName = "defaultPublishedMediaUrlBase";
        public const string EnableClientCacheName = "enableClientCache";
        public const string QuasaRoUiUrlName = "quasaRoUiUrl";
        public const string DisableMediaProxyHandlerName = "disableMediaProxyHandler";
        public const string IgnoreMissingQuasaRoDefaultRootCertificateName = "ignoreMissingQuasaRoDefaultRootCertificate";
        internal const string ClientCacheName = "clientCache";
        /// <summary>
        /// Reads the section from configuration on first access. The Instance setter replaces this
        /// Lazy to swap or reset the instance.
        /// </summary>
        private static Lazy<ClientConfigurationSection> _lazyInstance = new Lazy<ClientConfigurationSection>(ReadFromConfiguration<ClientConfigurationSection>);
        /// <summary>
        /// Each *Checked flag records that the app setting was already read, so a null result is
        /// cached rather than looked up again. The nullable bools below do the same for the boolean
        /// settings.
        /// </summary>
        private bool _defaultMediaUrlBaseChecked;
        private string _defaultMediaUrlBase;
        private bool _defaultPublishedMediaUrlBaseChecked;
        private string _defaultPublishedMediaUrlBase;
        private bool? _enableClientCache;
        private bool _quasaRoUiUrlChecked;
        private string _quasaRoUiUrl;
        private bool? _ignoreMissingQuasaRoDefaultRootCertificate;

        public string DefaultMediaUrlBase
        {
            get
            {
                // ExternalUrl wins even over a value assigned through the setter; that value is
                // stored but not returned while ExternalUrl is non-blank.
                if (!string.IsNullOrWhiteSpace(ApplicationSettings.Instance.ExternalUrl))
                {
                    return ApplicationSettings.Instance.ExternalUrl;
                }

                if (!_defaultMediaUrlBaseChecked)
                {
                    _defaultMediaUrlBaseChecked = true;
                    _defaultMediaUrlBase = AppSettings[DefaultMediaUrlBaseName];
                }

                return _defaultMediaUrlBase;
            }

            set
            {
                _defaultMediaUrlBaseChecked = true;
                _defaultMediaUrlBase = value;
                // Keeps the app-setting copy in step with the cached field.
                ReplaceApplicationSettingValue(DefaultMediaUrlBaseName, value);
            }
        }

        public string DefaultPublishedMediaUrlBase
        {
            get
            {
                if (!_defaultPublishedMediaUrlBaseChecked)
                {
                    _defaultPublishedMediaUrlBaseChecked = true;
                    _defaultPublishedMediaUrlBase = AppSettings[DefaultPublishedMediaUrlBaseName];
                }

                return _defaultPublishedMediaUrlBase;
            }

            set
            {
                _defaultPublishedMediaUrlBaseChecked = true;
                _defaultPublishedMediaUrlBase = value;
                ReplaceApplicationSettingValue(DefaultPublishedMediaUrlBaseName, value);
            }
        }

        [Obsolete("Use dependency injection instead")]
        public static ClientConfigurationSection Instance
        {
            get => _lazyInstance.Value;
            set
            {
                // Null resets to the default loader, so the next read loads from configuration
                // again instead of returning null.
                if (value == null)
                {
                    _lazyInstance = new Lazy<ClientConfigurationSection>(ReadFromConfiguration<ClientConfigurationSection>);
                    return;
                }

                // Wraps the given instance in a Lazy that returns it, so later reads get it until
                // Instance is set again.
                _lazyInstance = new Lazy<ClientConfigurationSection>(() => value);
            }
        }

        [ConfigurationProperty(AuthenticationPropertyName)]
        public AuthenticationConfigurationElement Authentication => (AuthenticationConfigurationElement)this[AuthenticationPropertyName];

        [ConfigurationProperty(QuasaRoCorePropertyName)]
        public QuasaRoCoreConfigurationElement QuasaRoCore => (QuasaRoCoreConfigurationElement)this[QuasaRoCorePropertyName] ?? new QuasaRoCoreConfigurationElement();

        [ConfigurationProperty(ClientCacheName)]
        public ClientCacheTypeCollection ClientCache
        {
            get => this[ClientCacheName] as ClientCacheTypeCollection;
            set => this[ClientCacheName] = value;
        }

        public bool EnableClientCache
        {
            get
            {
                // Precedence: an enabled clientCache element turns caching on, an explicitly
                // disabled one turns it off, and only otherwise is the enableClientCache app
                // setting consulted.
                if (ClientCache.Enabled)
                {
                    return true;
                }

                if (ClientCache.IsExplicitlyDisabled)
                {
                    return false;
                }

                if (!_enableClientCache.HasValue)
                {
                    // A missing or unparsable setting counts as false, and the result is cached
                    // for later calls.
                    _enableClientCache = bool.TryParse(AppSettings[EnableClientCacheName], out var value) && value;
                }

                return _enableClientCache.Value;
            }
            set
            {
                _enableClientCache = value;
                ReplaceApplicationSettingValue(EnableClientCacheName, value.ToString());
            }
        }

        public string QuasaRoUiUrl
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ApplicationSettings.Instance.ExternalUrl))
                {
                    return ApplicationSettings.Instance.ExternalUrl;
                }

                if (!_quasaRoUiUrlChecked)
                {
                    _quasaRoUiUrlChecked = true;
                    _quasaRoUiUrl = AppSettings[QuasaRoUiUrlName];
                }

                return _quasaRoUiUrl;
            }

            set
            {
                _quasaRoUiUrlChecked = true;
                _quasaRoUiUrl = value;
                ReplaceApplicationSettingValue(QuasaRoUiUrlName, value);
            }
        }

        public bool IgnoreMissingQuasaRoDefaultRootCertificate
        {
            get
            {
                if (!_ignoreMissingQuasaRoDefaultRootCertificate.HasValue)
                {
                    // Unlike EnableClientCache, a missing or unparsable value here defaults to
                    // true.
                    if (!bool.TryParse(AppSettings[IgnoreMissingQuasaRoDefaultRootCertificateName], out var setting))
                    {
                        setting = true;
                    }

                    _ignoreMissingQuasaRoDefaultRootCertificate = setting;
                }

                return _ignoreMissingQuasaRoDefaultRootCertificate.Value;
            }
            set
            {
                _ignoreMissingQuasaRoDefaultRootCertificate = value;
                ReplaceApplicationSettingValue(IgnoreMissingQuasaRoDefaultRootCertificateName, value.ToString());
            }
        }

        public ClientConfigurationSection() : base("quasaro.client")
        {            
        }

        /// <summary>
        /// Opens the file twice. The first pass counts how many Read calls take the reader from its
        /// start state to the first element; the second replays one fewer, so DeserializeSection
        /// gets a reader on the node just before that element. For example, a declaration, a line
        /// break and then the element need three reads, and the second pass makes two and stops on
        /// the whitespace node. A file that starts directly with the element gives an offset of 1,
        /// so the second pass makes no reads.
        /// </summary>
        public static ClientConfigurationSection ReadFromXmlFile(string filename)
        {
            var offset = 0;
            // XmlResolver is null, so external resources referenced by the file are not resolved.
            using (var xmlReader = new XmlTextReader(new FileStream(filename, FileMode.Open, FileAccess.Read)) { XmlResolver = null })
            {
                while (xmlReader.NodeType != XmlNodeType.Element)
                {
                    offset++;
                    xmlReader.Read();
                }
            }

            using (var xmlReader = new XmlTextReader(new FileStream(filename, FileMode.Open, FileAccess.Read)) { XmlResolver = null })
            {
                while (--offset > 0)
                {
                    xmlReader.Read();
                }

                var configSection = new ClientConfigurationSection();
                configSection.DeserializeSection(xmlReader);
                return configSection;
            }            
        }
        
        public void SaveToXmlFile(string filename)
        {
            using (var tw = new XmlTextWriter(filename, Encoding.UTF8))
            {
                tw.Formatting = Formatting.Indented;
                tw.WriteStartDocument();
                // The root element name matches the one given to the base constructor.
                SerializeToXmlElement(tw, "quasaro.client");
                tw.Flush();
            }
        }

        public QuasaRoClientOptions ToOptions()
        {
            var options = new QuasaRoClientOptions();
            
            // QuasaRoCore.Address may come from ApplicationSettings.Instance.ApiAddress rather
            // than the XML. Relative addresses pass, because TryCreate is given
            // RelativeOrAbsolute.
            if (!string.IsNullOrWhiteSpace(QuasaRoCore.Address))
            {
                if (!Uri.TryCreate(QuasaRoCore.Address, UriKind.RelativeOrAbsolute, out var apiUrlUri))
                {
                    throw new QuasaRoConfigurationException("Configured QuasaRoCore.Address is not a valid uri");
                }

                options.ApiUrl = apiUrlUri;
            }

            // QuasaRoUiUrl returns ExternalUrl when that is set, so the UI URL can also come from
            // application settings.
            if (!string.IsNullOrWhiteSpace(QuasaRoUiUrl))
            {
                if (!Uri.TryCreate(QuasaRoUiUrl, UriKind.RelativeOrAbsolute, out var uiUrlUri))
                {
                    throw new QuasaRoConfigurationException("Configured QuasaRoCore.Address is not a valid absolute uri");
                }

                options.UiUrl = uiUrlUri;
            }

            // The current user is copied only when a key is present, while the SDK user below is
            // copied whenever its element exists, even with an empty key.
            if (Authentication.CurrentUserIdentity != null && !string.IsNullOrEmpty(Authentication.CurrentUserIdentity.Key))
            {
                options.CurrentUser = new CredentialsOptions
                {
                    Username = Authentication.CurrentUserIdentity.Key,
                    Password = Authentication.CurrentUserIdentity.Secret,
                };
            }

            if (Authentication.SdkIdentity != null)
            {
                options.SdkUser = new CredentialsOptions
                {
                    Username = Authentication.SdkIdentity.Key,
                    Password = Authentication.SdkIdentity.Secret,
                };
            }

            options.DefaultMediaUrlBase = DefaultMediaUrlBase;
            options.DefaultPublishedMediaUrlBase = DefaultPublishedMediaUrlBase;
            // Disabled reflects only the explicit flag on the clientCache element, not the
            // enableClientCache app setting that EnableClientCache reads.
            options.ClientCache = new ClientCacheOptions
            {
                Disabled = ClientCache.IsExplicitlyDisabled,
            };

            // Policies.Add throws ArgumentException if two entries share the same cache type.
            foreach (ClientCacheTypeElement item in ClientCache)
            {
                options.ClientCache.Policies.Add(item.Type, new ClientCachePolicy(item.Duration, item.Expiration));
            }

            return options;
        }
    }
}
