/*
 * Registers three options types bound from sections under "QuasaRo:Ui". Each binding runs when the
 * options are first built and reads IConfiguration from the container. It binds the section and
 * copies its property values onto the options instance. Cors and Common also take an optional
 * delegate. AllowedFiles has no delegate and falls back to DefaultRule = true when its section
 * yields nothing.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuasaRo.Common.Configuration;
using QuasaRo.UI.Mvc.Configuration;

namespace QuasaRo.UI.Mvc.Extensions.DependencyInjection
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Binds the "QuasaRo:Ui:Cors" section using the IConfiguration resolved from the
        /// container. configurationAction is registered after it, so its values win.
        /// </summary>
        public static void AddQuasaRoUiCors(this IServiceCollection services, Action<QuasaRoUiCorsOptions> configurationAction = null)
        {
            // Configure<IConfiguration> resolves IConfiguration from the container only when the
            // options are first built.
            services
                .AddOptions<QuasaRoUiCorsOptions>()
                .Configure<IConfiguration>((options, configuration) =>
                {
                    var sectionOptions = configuration
                        .GetSection("QuasaRo:Ui:Cors")?
                        .Get<QuasaRoUiCorsOptions>();
                    ConfigurationProviderUtil.CopyPropertyValues(sectionOptions, options);
                });

            if (configurationAction != null)
            {
                services.Configure(configurationAction);
            }
        }

        /// <summary>
        /// Same pattern for "QuasaRo:Ui:Common": configuration first, then the optional action.
        /// </summary>
        public static void AddQuasaRoUiCommon(this IServiceCollection services, Action<QuasaRoUiCommonOptions> configurationAction = null)
        {
            services
                .AddOptions<QuasaRoUiCommonOptions>()
                .Configure<IConfiguration>((options, configuration) =>
                {
                    var sectionOptions = configuration
                        .GetSection("QuasaRo:Ui:Common")?
                        .Get<QuasaRoUiCommonOptions>();
                    ConfigurationProviderUtil.CopyPropertyValues(sectionOptions, options);
                });

            if (configurationAction != null)
            {
                services.Configure(configurationAction);
            }
        }

        /// <summary>
        /// Unlike the two methods above, this takes no delegate, so only configuration shapes these
        /// options.
        /// </summary>
        public static void AddQuasaRoUiAllowedFiles(this IServiceCollection services)
        {
            services
                .AddOptions<QuasaRoUiAllowedFilesOptions>()
                .Configure<IConfiguration>((options, configuration) =>
                {
                    var sectionOptions = configuration
                        .GetSection("QuasaRo:Ui:AllowedFiles")?
                        .Get<QuasaRoUiAllowedFilesOptions>();

                    // Get returns null when the section is missing or empty; then no values are
                    // copied and only DefaultRule is set to true.
                    if (sectionOptions != null)
                    {
                        ConfigurationProviderUtil.CopyPropertyValues(sectionOptions, options);
                    }
                    else
                    {
                        options.DefaultRule = true;
                    }
                });
        }
    }
}
