/*
 * Builds QuasaRo clients that share the default HTTP runtime object cache with the client-side
 * cache turned off. The two methods differ only in the service context passed to the channel
 * factory: the current user or a global administrator.
 */
using QuasaRo.Client;
using QuasaRo.Client.Configuration;
using QuasaRo.Core.Common.Security;
using QuasaRo.Core.Common.Services;
using QuasaRo.Common.Web.Caching;

namespace QuasaRo.Common.CorePlugin
{
    public class CoreClientFactory : IClientFactory
    {
        public CoreClientFactory()
        {
            // Impersonation is applied to the calling thread at construction, before any client
            // exists; the admin context later reads Thread.CurrentPrincipal.
            QuasaRoCorePrincipal.ImpersonateCurrentThread();
        }

        public QuasaRo.Client.Client GetCurrentUserClient()
        {
            return new QuasaRo.Client.Client(
                new QuasaRoClientOptions { ClientCache = { Disabled = true } },
                HttpRuntimeObjectCache.Default,
                new CoreClientChannelFactory(new CurrentUserServiceContext()));
        }

        /// <summary>
        /// Each call returns a new client.
        /// </summary>
        public QuasaRo.Client.Client GetSdkClient()
        {
            return new QuasaRo.Client.Client(
                new QuasaRoClientOptions { ClientCache = { Disabled = true } },
                HttpRuntimeObjectCache.Default,
                new CoreClientChannelFactory(new GlobalAdminServiceContext()));
        }
    }
}
