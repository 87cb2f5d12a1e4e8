/*
 * Builds API clients whose service calls are resolved from the in-process StructureMap container
 * rather than sent over a channel. InProcClientFactory creates a Client with client caching
 * disabled and the shared HttpRuntime object cache. It passes the client an
 * InProcClientChannelFactory bound to either a current-user or an SDK service context. That
 * context travels with every service resolved for the client.
 */
using QuasaRo.Client;
using QuasaRo.Client.Configuration;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Web.Caching;
using QuasaRo.Core.Common.Services;
using StructureMap.Pipeline;

namespace QuasaRo.UI.Mvc.Core
{
    public class InProcClientChannelFactory : IClientChannelFactory
    {
        public IServiceContext ServiceContext { get; private set; }

        public System.TimeSpan? SendTimeout { get; set; }

        public int? Timeout { get; set; }

        public System.Collections.Generic.IDictionary<string, string> Cookies { get; set; }

        public InProcClientChannelFactory(IServiceContext serviceContext)
        {
            ServiceContext = serviceContext;
        }

        public T CreateChannel<T>()
        {
            // The context is handed over as an explicit constructor argument, so each resolved T
            // gets this factory's context instead of whatever the container would inject by
            // default.
            var ea = new ExplicitArguments();
            ea.Set(ServiceContext);
            return IVObjectFactory.Container.GetInstance<T>(ea);
        }

        public QuasaRo.Client.Rest.IRestClientProxyInvoker CreateRestChannel()
        {
            throw new System.NotSupportedException();
        }
    }

    public class InProcClientFactory : IClientFactory
    {
        public QuasaRo.Client.Client GetCurrentUserClient()
        {
            return new QuasaRo.Client.Client(new QuasaRoClientOptions
            {
                ClientCache =
                {
                    Disabled = true
                }
            }, HttpRuntimeObjectCache.Default, new InProcClientChannelFactory(new CurrentUserServiceContext()));
        }

        public QuasaRo.Client.Client GetSdkClient()
        {
            return new QuasaRo.Client.Client(new QuasaRoClientOptions
            {
                ClientCache =
                {
                    Disabled = true
                }
            }, HttpRuntimeObjectCache.Default, new InProcClientChannelFactory(new SdkClientServiceContext()));
        }
    }
}
