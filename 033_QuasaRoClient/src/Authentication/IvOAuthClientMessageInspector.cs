/*
 * Adds an Authorization header to every outgoing WCF client request. The endpoint behavior hands
 * its token utility to a new message inspector for each client runtime it is applied to, and the
 * inspector asks that utility for a token before each send and writes it into the HTTP request
 * headers.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace QuasaRo.Client.Authentication
{
	public class IvOAuthClientEndpointBehavior : IEndpointBehavior
	{
		private readonly IvOAuthTokenUtil _authTokenUtil;
		public IvOAuthClientEndpointBehavior(IvOAuthTokenUtil authTokenUtil) {
			_authTokenUtil = authTokenUtil;
		}
		public void Validate(System.ServiceModel.Description.ServiceEndpoint endpoint) { }
		public void AddBindingParameters(System.ServiceModel.Description.ServiceEndpoint endpoint, System.ServiceModel.Channels.BindingParameterCollection bindingParameters) { }
		public void ApplyDispatchBehavior(System.ServiceModel.Description.ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }

		/// <summary>
		/// Only the client side is wired up; the dispatch, validation and binding hooks are left
		/// empty.
		/// </summary>
		public void ApplyClientBehavior(System.ServiceModel.Description.ServiceEndpoint endpoint, System.ServiceModel.Dispatcher.ClientRuntime clientRuntime) {
			clientRuntime.MessageInspectors.Add(new IvOAuthClientMessageInspector(_authTokenUtil));
		}
	}

	public class IvOAuthClientMessageInspector : IClientMessageInspector
	{
		private readonly IvOAuthTokenUtil _authTokenUtil;
		public IvOAuthClientMessageInspector(IvOAuthTokenUtil authTokenUtil) {
			_authTokenUtil = authTokenUtil;
		}

		public object BeforeSendRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel) {
			// The header value is the string exactly as GetAuthToken returns it.
			string token = _authTokenUtil.GetAuthToken();

			HttpRequestMessageProperty httpRequestMessage;
	        // An existing HTTP property is reused so that headers already set on it are kept;
	        // otherwise a new one is created and attached.
	        if (request.Properties.ContainsKey(HttpRequestMessageProperty.Name)) {
	            httpRequestMessage = request.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
				// An entry under that name of another type raises an exception rather than being
				// replaced.
				if (httpRequestMessage == null)
					throw new ApplicationException(string.Format("request.Properties[{0}] is not a {1}", HttpRequestMessageProperty.Name, typeof(HttpRequestMessageProperty).FullName));
	        } else {
				httpRequestMessage = new HttpRequestMessageProperty();
	            request.Properties.Add(HttpRequestMessageProperty.Name, httpRequestMessage);
	        }
			httpRequestMessage.Headers.Add(HttpRequestHeader.Authorization, token);

			// AfterReceiveReply ignores its correlation state, so none is passed.
			return null;
		}

		public void AfterReceiveReply(ref Message reply, object correlationState) { }
	}
}
