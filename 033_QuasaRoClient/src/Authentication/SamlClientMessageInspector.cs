/*
 * Stamps each outgoing WCF HTTP request with an IVAuthorization header that carries the token from
 * the injected helper. It reuses the message's HTTP request property or adds one, and leaves
 * replies untouched.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;

namespace QuasaRo.Client.Authentication
{
	public class SamlClientMessageInspector : IClientMessageInspector 
	{
		private readonly IXmlTokenAuthUtil _authUtil;

		public SamlClientMessageInspector(IXmlTokenAuthUtil authUtil)
		{
			_authUtil = authUtil;
		}

		public object BeforeSendRequest(ref Message request, IClientChannel channel) {
			// The token is fetched before the property checks, so a failure here stops the send
			// before the message changes.
			var authToken = _authUtil.GetRegisteredAuthToken();

			HttpRequestMessageProperty requestMessageProperty;
			if (request.Properties.ContainsKey(HttpRequestMessageProperty.Name)) {
				requestMessageProperty = request.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
				// A value of another type under the HTTP property key cannot carry headers, so
				// sending fails.
				if (requestMessageProperty == null) {
					throw new ApplicationException(
						String.Format("request.Properties[{0}] is not a {1}", 
							HttpRequestMessageProperty.Name, 
							typeof(HttpRequestMessageProperty).FullName));
				}
			} else {
				requestMessageProperty = new HttpRequestMessageProperty();
				request.Properties.Add(HttpRequestMessageProperty.Name, requestMessageProperty);
			}
			
			requestMessageProperty.Headers.Add(
				"IVAuthorization",
				"IVAuthToken " + authToken);
			// No correlation state is needed, since AfterReceiveReply does nothing.
			return null;
		}

		public void AfterReceiveReply(ref Message reply, object correlationState) {
		}
	}
}
