using System;
using QuasaRo.Common.Configuration;
using QuasaRo.Core.Common.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace QuasaRo.Core.Mail.Extensions.DependencyInjection
{
    /// <summary>
    /// Provides extension methods for the IServiceCollection interface to make it easier to register services.
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the IEmailService dependency with specified or default configuration.
        /// </summary>
        /// <param name="services">the IServiceCollection instance that this method extends.</param>
        /// <param name="configurationAction">an optional action that configures the mail service options.</param>
        public static IServiceCollection AddMailService(this IServiceCollection services, Action<MailServiceOptions> configurationAction = null)
        {
            // Values bound from the MailService section are copied onto the options first, so a
            // configurationAction registered afterwards can override them.
            services.AddOptions<MailServiceOptions>().Configure<IConfiguration>((options, configuration) =>
                    ConfigurationProviderUtil.CopyPropertyValues(configuration.GetSection(MailServiceOptions.ConfigurationSectionName)?.Get<MailServiceOptions>(), options));

            if (configurationAction != null)
                services.Configure(configurationAction);

            // One instance serves the whole container, so the sender check in its constructor runs
            // once, on first resolution.
            services.AddSingleton<IEmailService, EmailService>();

            return services;
        }

    }
}
