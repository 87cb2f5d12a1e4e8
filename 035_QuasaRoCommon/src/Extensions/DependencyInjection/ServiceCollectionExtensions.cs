using System;
using QuasaRo.Common.Configuration;
using QuasaRo.Common.Data.Caching;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace QuasaRo.Common.Extensions.DependencyInjection
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Adds the QuasaRo Common library: <see cref="QuasaRoCommonOptions"/> bound from
        /// "QuasaRo:Common", <see cref="LogUtil"/> and the hosted services that publish it and the
        /// options, the <see cref="MicroCache"/> and the <see cref="IObjectCache"/>. The object
        /// cache is the configured default provider (ObjectCache:DefaultProvider names an entry of
        /// ObjectCache:Providers, whose Type is an assembly-qualified type name), else a
        /// <see cref="MemoryObjectCache"/>. Calling it again adds nothing twice.
        /// </summary>
        public static IServiceCollection AddQuasaRoCommon(this IServiceCollection services)
        {
            services.AddOptions<QuasaRoCommonOptions>().Configure<IConfiguration>((options, configuration) =>
            {
                var configOptions = configuration.GetSection(QuasaRoCommonOptions.ConfigurationSectionName)?.Get<QuasaRoCommonOptions>();
                options.ReadFrom(configOptions);
            });

            services.AddLogging();
            services.AddMemoryCache();
            services.TryAddSingleton<LogUtil>();
            services.TryAddEnumerable(ServiceDescriptor.Singleton<Microsoft.Extensions.Hosting.IHostedService, LogUtilHostedService>());
            services.TryAddEnumerable(ServiceDescriptor.Singleton<Microsoft.Extensions.Hosting.IHostedService, QuasaRoCommonConfigUtilHostedService>());

            services.TryAddSingleton(sp => sp.GetRequiredService<IOptions<QuasaRoCommonOptions>>().Value.ObjectCache.MicroCache);
            services.TryAddSingleton<MicroCache>();
            services.TryAddSingleton<IObjectCache>(CreateObjectCache);
            return services;
        }

        /// <summary>
        /// Adds the &lt;quasaro.common&gt; section and the app settings of the application's
        /// .config file as "QuasaRo:Common" configuration.
        /// </summary>
        public static IConfigurationBuilder AddQuasaRoCommonNetFrameworkConfiguration(this IConfigurationBuilder builder)
        {
            return builder.Add(new QuasaRoCommonOptionsLegacyConfigurationProvider());
        }

        private static IObjectCache CreateObjectCache(IServiceProvider serviceProvider)
        {
            var options = serviceProvider.GetRequiredService<IOptions<QuasaRoCommonOptions>>().Value.ObjectCache;
            if (!string.IsNullOrEmpty(options.DefaultProvider))
            {
                foreach (var provider in options.Providers)
                {
                    if (provider.Name != options.DefaultProvider)
                        continue;
                    var type = Type.GetType(provider.Type, true);
                    return (IObjectCache)ActivatorUtilities.CreateInstance(serviceProvider, type);
                }
                throw new QuasaRoConfigurationException("The object cache provider '" + options.DefaultProvider + "' is not configured.");
            }
            return new MemoryObjectCache(serviceProvider.GetRequiredService<Microsoft.Extensions.Caching.Memory.IMemoryCache>());
        }
    }
}
