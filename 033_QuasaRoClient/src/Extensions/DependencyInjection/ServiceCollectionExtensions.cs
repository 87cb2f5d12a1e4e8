/*
 * Registers the client with dependency injection: the common services, options bound from the
 * QuasaRo:Client configuration section, an optional code-based override, and a scoped client
 * factory. A second extension adds a configuration provider for legacy .NET Framework settings.
 */
using System;
using QuasaRo.Client.Configuration;
using QuasaRo.Common.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
// ReSharper disable once CheckNamespace

namespace QuasaRo.Client.Extensions.DependencyInjection
{
  public static class ServiceCollectionExtensions
  {
    public static IServiceCollection AddQuasaRoClient(this IServiceCollection services, Action<QuasaRoClientOptions> configurationAction = null)
    {
      services.AddQuasaRoCommon();
      services
        .AddOptions<QuasaRoClientOptions>()
        .Configure<IConfiguration>((options, configuration) =>
        {
          // Configure delegates run in the order they were registered, so the optional action
          // below runs after these configuration values and can override them.
          var quasaRoConfiguration = configuration.GetSection("QuasaRo:Client")?.Get<QuasaRoClientOptions>();
          options.ReadFrom(quasaRoConfiguration);
        });

      if (configurationAction != null)
        services.Configure(configurationAction);

      services.AddScoped<IClientFactory, RestApiClientFactory>();
      return services;
    }

    public static IConfigurationBuilder AddQuasaRoClientNetFrameworkConfiguration(this IConfigurationBuilder builder)
    {
      return builder.Add(new QuasaRoClientOptionsLegacyConfigurationProvider());
    }
  }
}
