/*
 * Registers the reader client with dependency injection. Options are bound from the
 * "QuasaRoReaderClient" configuration section, and the optional delegate runs after binding, so it
 * can override bound values. Each resolution creates a new client.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Lantavan.Plus.Processor.QuasaRo.Reader.Client.Extensions.DependencyInjection;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddQuasaRoReaderClient(
        this IServiceCollection services, Action<QuasaRoReaderClientOptions>? configure = null)
    {
        services.AddOptions<QuasaRoReaderClientOptions>().BindConfiguration(QuasaRoReaderClientOptions.SectionName);
        
        if (configure is not null)
        {
            services.Configure(configure);
        }

        services.AddTransient<IQuasaRoReaderClient, QuasaRoReaderClient>();

        return services;
    }
}
