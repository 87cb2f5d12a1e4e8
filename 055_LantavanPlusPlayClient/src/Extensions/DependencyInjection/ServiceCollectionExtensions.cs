/*
 * Registers the Play client with dependency injection: options come from the configuration
 * section, the optional delegate is applied on top, and each resolution creates a new client.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Lantavan.Plus.Play.Client.Extensions.DependencyInjection
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddLantavanPlayClient(this IServiceCollection services, Action<LantavanPlayClientOptions> configure = null)
        {
            services.AddOptions<LantavanPlayClientOptions>()
                .BindConfiguration(LantavanPlayClientOptions.SectionName);

            if (configure != null)
            {
                // This runs after the configuration binding, so values the delegate sets override
                // configured ones.
                services.Configure(configure);
            }
            
            services.AddTransient<ILantavanPlayClient, LantavanPlayClient>();

            return services;
        }
    }
}
