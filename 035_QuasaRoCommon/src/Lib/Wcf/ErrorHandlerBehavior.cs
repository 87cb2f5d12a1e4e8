/*
 * Attaches error-handling hooks to WCF endpoints. On the service side the endpoint behavior adds
 * itself as an operation behavior to each contract operation. WCF then applies those operation
 * behaviors after the endpoint behaviors, which wraps each operation's invoker. On the client side
 * it puts an inspector at the front of the message inspector list. The remaining interface methods
 * are empty.
 */
namespace QuasaRo.Common.Lib.Wcf
{
    using System;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;

    public class ErrorHandlerBehavior : IEndpointBehavior, IOperationBehavior
    {
        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(
            ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            foreach (var operationDescription in endpoint.Contract.Operations)
            {
                // The same instance is added to every operation so that its operation-level
                // ApplyDispatchBehavior runs for each one.
                operationDescription.Behaviors.Add(this);
            }
        }

        public void ApplyClientBehavior(
            ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // Index 0 places this inspector ahead of any inspectors already registered on the
            // client runtime.
            clientRuntime.MessageInspectors.Insert(0, new ErrorHandlerClientInspector());
        }

        public void Validate(OperationDescription operationDescription)
        {
        }

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            // The invoker already in place is kept as the inner invoker of the wrapper, so the
            // original operation call still runs inside the wrapper.
            dispatchOperation.Invoker = new ErrorHandlerInvoker(dispatchOperation.Invoker);
        }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
        {
        }

        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
        {
        }
    }

    /// <summary>
    /// Adds no members, so it behaves exactly like ErrorHandlerBehavior. Code that uses it compiles
    /// with an obsolete warning.
    /// </summary>
    [Obsolete("Use ErrorHandlerBehavior instead")]
    public class ErrorHandlerBeavior : ErrorHandlerBehavior
    {
    }
}
