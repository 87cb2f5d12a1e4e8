namespace QuasaRo.Common.Lib.Wcf
{
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Dispatcher;

    /// <summary>
    /// Turns an error answer (HTTP status 400 or above) whose body is a
    /// <see cref="WebFaultDetail"/> back into the exception it names, a
    /// <see cref="QuasaRoException"/> when the type is not registered with <see cref="DetailHelper"/>.
    /// Other answers pass unchanged.
    /// </summary>
    public class ErrorHandlerClientInspector : IClientMessageInspector
    {
        public static WebFaultDetailHelper DetailHelper { get; set; } = new WebFaultDetailHelper(typeof(QuasaRoException));

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
            if (reply == null || !reply.Properties.TryGetValue(HttpResponseMessageProperty.Name, out var property))
                return;
            var http = property as HttpResponseMessageProperty;
            if (http == null || (int)http.StatusCode < 400 || reply.IsEmpty)
                return;

            var buffer = reply.CreateBufferedCopy(int.MaxValue);
            reply = buffer.CreateMessage();
            WebFaultDetail detail;
            try
            {
                detail = buffer.CreateMessage().GetBody<WebFaultDetail>();
            }
            catch (SerializationException)
            {
                return;
            }
            if (detail?.Type != null)
                throw DetailHelper.CreateException(detail);
        }
    }
}
