/*
 * Resolves client channel objects from the shared StructureMap container and hands each one the
 * service context given to the constructor.
 */
using System;
using StructureMap.Pipeline;
using QuasaRo.Client;
using QuasaRo.Client.Rest;
using QuasaRo.Core.Common.Services;
using QuasaRo.Common.Lib.StructureMap;

namespace QuasaRo.Common.CorePlugin
{
    public class CoreClientChannelFactory : IClientChannelFactory
    {
        private readonly IServiceContext _serviceContext;

        public IServiceContext ServiceContext
        {
            get { return _serviceContext; }
        }
        public TimeSpan? SendTimeout { get; set; }
        public int? Timeout { get; set; }
        public System.Collections.Generic.IDictionary<string, string> Cookies { get; set; }

        public CoreClientChannelFactory(IServiceContext serviceContext)
        {
            _serviceContext = serviceContext;
        }

        public T CreateChannel<T>()
        {
            // ExplicitArguments override the container's own IServiceContext registration for this
            // one resolution, so factories built with different contexts yield channels bound to
            // their own context.
            var args = new ExplicitArguments();
            args.Set<IServiceContext>(_serviceContext);
            return IVObjectFactory.Container.GetInstance<T>(args);
        }

        public IRestClientProxyInvoker CreateRestChannel()
        {
            throw new NotImplementedException();
        }
    }
}
