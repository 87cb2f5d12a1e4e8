/*
 * Selects the single server platform provider named by configuration and lets it register services
 * in a StructureMap container. Providers are built from the serverPlatformService section. Each
 * entry's type is loaded by name, checked to derive from ServerPlatformProvider, created, and
 * initialized with a copy of its parameters. The default name comes from application settings,
 * then the section, then the section's declared default. Both the chosen provider and the
 * collection are created lazily on first access and then reused for the life of the process.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Provider;
using System.Globalization;
using System.Linq;
using System.Reflection;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Common.Configuration;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Logging;
using StructureMap;

namespace QuasaRo.Abstractions
{
    public class ServerPlatformService
    {
        /// <summary>
        /// Null when the section is missing or when no provider has the resolved default name.
        /// </summary>
        public static ServerPlatformProvider Provider => LazyProvider.Value;

        [Obsolete("Will be removed in next major version")]
        public ServerPlatformProviderCollection Providers => LazyProviders.Value;

        private static readonly ILog Log = LogManager.GetLogger(typeof(ServerPlatformService));
        /// <summary>
        /// A Lazy&lt;T&gt; in its default mode runs its factory once, even under concurrent access,
        /// and also caches any exception the factory throws. A configuration error is therefore
        /// rethrown on every later access.
        /// </summary>
        private static readonly Lazy<ServerPlatformProvider> LazyProvider = new Lazy<ServerPlatformProvider>(GetProvider);
        private static readonly Lazy<ServerPlatformProviderCollection> LazyProviders = new Lazy<ServerPlatformProviderCollection>(GetProviders);


        /// <summary>
        /// Throws when no provider was resolved, rather than silently skipping registration.
        /// </summary>
        public static void ConfigureDependencyContainer(IContainer container)
        {
            if (LazyProvider.Value == null)
            {
                throw new ConfigurationErrorsException("No ServerPlatform provider is configured");
            }

            LazyProvider.Value.ConfigureDependencyContainer(container);
        }

        /// <summary>
        /// Unlike GetProvider, this treats a missing section as an error. GetProvider checks for
        /// the section before touching the collection, so this throw surfaces only through the
        /// Providers property.
        /// </summary>
        private static ServerPlatformProviderCollection GetProviders()
        {
            var section = ConfigurationManager.GetSection("serverPlatformService") as ServerPlatformServiceConfigurationSection;
            if (section == null)
            {
                throw new ConfigurationErrorsException("serverPlatformService section is missing");
            }
            var providers = new ServerPlatformProviderCollection();
            InstantiateProviders(section.Providers, providers, typeof(ServerPlatformProvider));
            return providers;
        }

        private static ServerPlatformProvider GetProvider()
        {
            var serverPlatformServiceConfigurationSection = ConfigurationManager.GetSection("serverPlatformService") as ServerPlatformServiceConfigurationSection;
            if (serverPlatformServiceConfigurationSection == null)
            {
                Log.Warn("There is no serverPlatformService section found in web.config");
                return null;
            }
            // Name resolution order is the application setting, then the section's defaultProvider
            // attribute, then the DefaultValue declared on that property, which is
            // DefaultProviderValue.
            var defaultProviderName = ApplicationSettings.Instance.ServerPlatformServiceDefaultProvider;
            if (string.IsNullOrWhiteSpace(defaultProviderName))
            {
                defaultProviderName = serverPlatformServiceConfigurationSection.DefaultProvider;
            }
            if (string.IsNullOrWhiteSpace(defaultProviderName))
            {
                var defaultProviderInfo = ReflectionUtil.GetPropertyInfo(typeof(ServerPlatformServiceConfigurationSection), "DefaultProvider");
                if (defaultProviderInfo != null)
                {
                    var attributeInfo = ReflectionUtil.GetAttribute<ConfigurationPropertyAttribute>(defaultProviderInfo);
                    if (attributeInfo != null)
                    {
                        defaultProviderName = attributeInfo.DefaultValue as string;
                    }
                }
            }
            // An unknown name yields null from the collection indexer, and only a warning is
            // logged.
            var provider = LazyProviders.Value[defaultProviderName];
            if (provider == null)
            {
                Log.Warn("There is no DefaultProvider configured for the serverPlatformService. DefaultProvider: " + defaultProviderName);
            }
            return provider;
        }

        /// <summary>
        /// Builds a provider from its configured type name. The name must resolve through
        /// Type.GetType, so a type outside the calling assembly and mscorlib needs an
        /// assembly-qualified name.
        /// </summary>
        private static ProviderBase InstantiateProviderAvoidingSystemWebDependency(ProviderSettings providerSettings, Type providerType)
        {
            string providerTypeName = providerSettings.Type;

            if (string.IsNullOrEmpty(providerTypeName))
                throw new ArgumentException("Provider has no type name.");

            Type provider = Type.GetType(providerTypeName);

            if (provider == null)
                throw new ArgumentException(
                    string.Format(CultureInfo.InvariantCulture,
                    "Provider '{0}' was not found.", providerTypeName),
                    "providerType");

            if (!providerType.IsAssignableFrom(provider))
                throw new ArgumentException(
                    string.Format(CultureInfo.InvariantCulture,
                    "Provider must inherit '{0}'.", providerType),
                    "providerType");

            // Requires a public parameterless constructor on the provider type.
            var instance = (ProviderBase)Activator.CreateInstance(provider);

            var config = providerSettings.Parameters;

            // Initialize receives a copy keyed ordinally, so changes it makes to that collection
            // do not reach the configured parameters.
            var attr = new NameValueCollection(config.Count, StringComparer.Ordinal);
            foreach (string key in config)
            {
                attr[key] = config[key];
            }

            instance.Initialize(providerSettings.Name, attr);

            return instance;
        }

        private static void InstantiateProviders(ProviderSettingsCollection configProviders, ProviderCollection providers, Type providerType)
        {
            foreach (ProviderSettings providerSettings in configProviders)
            {
                // The first entry that fails to load throws and stops the remaining entries from
                // being loaded.
                providers.Add(InstantiateProviderAvoidingSystemWebDependency(providerSettings, providerType));
            }
        }
    }
}
