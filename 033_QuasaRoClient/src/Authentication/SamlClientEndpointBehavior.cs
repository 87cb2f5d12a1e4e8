/*
 * Hooks a token source into a WCF client endpoint. ApplyClientBehavior adds a
 * SamlClientMessageInspector built from the held IXmlTokenAuthUtil to the client runtime. The
 * other IEndpointBehavior members do nothing, which leaves validation, binding parameters and
 * service-side dispatch unchanged.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace QuasaRo.Client.Authentication
{
    public class SamlClientEndpointBehavior : IEndpointBehavior
    {
        private readonly IXmlTokenAuthUtil _authUtil;

        public SamlClientEndpointBehavior(IXmlTokenAuthUtil authUtil)
        {
            _authUtil = authUtil;
        }
        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(new SamlClientMessageInspector(_authUtil));
        }
    }
}
