/*
 * Registers the web services on top of the base client registrations, then builds a provider once
 * to give the legacy proxy handlers a client factory.
 */
using QuasaRo.Client.Configuration;
using QuasaRo.Client.Extensions.DependencyInjection;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Security;
using QuasaRo.Common.Web;
using QuasaRo.Common.Web.Caching;
using QuasaRo.Common.Web.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace QuasaRo.Client.Web.Extensions.DependencyInjection
{
    public static class ServiceCollectionExtensions
    {
        public static void AddQuasaRoClientWeb(this IServiceCollection services)
        {
            // Runs first, so for any service type registered again below, resolving a single
            // service returns the later registration.
            services.AddQuasaRoClient();

            services.AddSingleton<IClientSecurityManager, DefaultClientSecurityManager>();
            services.AddSingleton<IObjectCache>(HttpRuntimeObjectCache.Default);
            services.AddSingleton<ICurrentPrincipalAccessor, HttpContextPrincipalAccessor>();

            // This must remain the last step so the provider includes every registration above;
            // the factory is resolved once and kept in a static slot.
            Legacy.QuasaRoCoreProxy.DefaultClientFactory = services.BuildServiceProvider().GetService<IClientFactory>();
        }
    }

}
