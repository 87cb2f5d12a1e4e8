using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;

namespace QuasaRo.Core.Host.Wcf
{
    /// <summary>
    /// Proxy for wcf calls to a load balanced instance
    /// </summary>
    public sealed class LoadBalancingServiceProxy : ClientBase<ILoadBalancingService>, ILoadBalancingService
    {
        private readonly ILoadBalancingService _interface;

        /// <summary>
        /// Create proxy from config elements.
        /// It might seem unnecessary to create this because it is a very simple, but we create one to be able
        /// to fit it in the same pattern as the other wcf services which we have, since client proxies are a bit tricky to create and this way we encapsule
        /// knowledge on how to create a client proxy
        /// </summary>
        /// <param name="channelEndpoint"></param>
        public LoadBalancingServiceProxy(ChannelEndpointElement channelEndpoint)
            : base(channelEndpoint.Name)
        {
            foreach (OperationDescription o in Endpoint.Contract.Operations)
            {
                DataContractSerializerOperationBehavior wh =
                    o.Behaviors.Find<DataContractSerializerOperationBehavior>();
                if (wh == null)
                {
                    wh = new DataContractSerializerOperationBehavior(o);
                    o.Behaviors.Add(wh);
                }
                wh.DataContractResolver = new LoadBalancingServiceDataContractResolver();
            }
            // The channel is created after the resolver is set, since creating it opens the factory with the behaviors as they are then.
            _interface = CreateChannel();
        }
        /// <summary>
        /// Update cache for an entity
        /// </summary>
        public void UpdateCache(CacheItemChange[] cacheItemChange)
        {
            _interface.UpdateCache(cacheItemChange);
        }
    }
}
