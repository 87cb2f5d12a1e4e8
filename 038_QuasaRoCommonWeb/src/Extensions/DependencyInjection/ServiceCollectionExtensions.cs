/*
 * Registers the web library's services. It first adds the base library, then binds
 * QuasaRoCommonWebOptions from the "QuasaRo:Common:Web" configuration section. The caller's
 * optional action is registered after that, so it runs later and its values override the
 * configured ones. Finally it adds the client security manager and roles cache as singletons.
 */
using QuasaRo.Common.Extensions.DependencyInjection;
using QuasaRo.Common.Security;
using QuasaRo.Common.Web.Configuration;
using QuasaRo.Common.Web.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace QuasaRo.Common.Web.Extensions.DependencyInjection
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        ///     Adds QuasaRo Common Web library
        /// </summary>
        /// <param name="services"><see cref="IServiceCollection"/> instance.</param>
        /// <param name="configurationAction">Optional configuration action.</param>
        public static void AddQuasaRoCommonWeb(this IServiceCollection services, Action<QuasaRoCommonWebOptions>? configurationAction = null)
        {
            services.AddQuasaRoCommon();

            // bind configuration
            services.AddOptions<QuasaRoCommonWebOptions>().Configure<IConfiguration>((options, configuration) =>
            {
                var configurationSection = configuration.GetSection(QuasaRoCommonWebOptions.ConfigurationSectionName);
                // Get returns null when the section has no values, and that null is passed on to
                // ReadFrom.
                var configOptions = configurationSection?.Get<QuasaRoCommonWebOptions>();
                options.ReadFrom(configOptions);
            });

            // When no action is given, only the configuration section and the property defaults
            // apply.
            if (configurationAction is object)
            {
                services.Configure(configurationAction);
            }

            services.AddSingleton<IClientSecurityManager, DefaultClientSecurityManager>();
            services.AddSingleton<IRolesCache, RolesCacheImplementation>();
        }
    }
}
