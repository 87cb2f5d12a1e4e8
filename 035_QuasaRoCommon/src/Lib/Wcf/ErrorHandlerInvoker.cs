namespace QuasaRo.Common.Lib.Wcf
{
    using System;
    using System.Net;
    using System.ServiceModel.Dispatcher;
    using System.ServiceModel.Web;

    /// <summary>
    /// Runs the operation through the wrapped invoker; an exception it throws goes back to the
    /// client as a 500 answer whose body is a <see cref="WebFaultDetail"/> naming the exception's
    /// type and message. A WebFaultException the operation throws itself passes unchanged.
    /// </summary>
    public class ErrorHandlerInvoker : IOperationInvoker
    {
        private readonly IOperationInvoker _invoker;

        public ErrorHandlerInvoker(IOperationInvoker invoker)
        {
            _invoker = invoker;
        }

        public bool IsSynchronous => _invoker.IsSynchronous;

        public object[] AllocateInputs()
        {
            return _invoker.AllocateInputs();
        }

        public object Invoke(object instance, object[] inputs, out object[] outputs)
        {
            try
            {
                return _invoker.Invoke(instance, inputs, out outputs);
            }
            catch (WebFaultException)
            {
                throw;
            }
            catch (Exception e) when (!IsWebFault(e))
            {
                throw new WebFaultException<WebFaultDetail>(new WebFaultDetail(e), HttpStatusCode.InternalServerError);
            }
        }

        public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
        {
            return _invoker.InvokeBegin(instance, inputs, callback, state);
        }

        public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
        {
            try
            {
                return _invoker.InvokeEnd(instance, out outputs, result);
            }
            catch (Exception e) when (!IsWebFault(e))
            {
                throw new WebFaultException<WebFaultDetail>(new WebFaultDetail(e), HttpStatusCode.InternalServerError);
            }
        }

        private static bool IsWebFault(Exception e)
        {
            var type = e.GetType();
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(WebFaultException<>);
        }
    }
}
