using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Xml;
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Common.Lib.Wcf;
using QuasaRo.Common.Services;

namespace QuasaRo.Client
{
	/// <summary>
	/// A way to get hold of the channel to call the service on the QuasaRo
	/// </summary>
	/// <remarks>
	/// Example:
	///		var channelFactory = new RestClientChannelFactory();
	///		var channel = channelFactory.CreateChannel&lt;IImageService&gt;();
	/// </remarks>
	public class RestClientChannelFactory : IClientChannelFactory
	{
		private readonly ClientConfigurationSection _configuration;
		private readonly IvOAuthTokenUtil _authUtil;
		#region Options
		/// <summary>
		/// Kept in step with Timeout: setting 2.5 seconds stores 2500 milliseconds, and fractions
		/// of a millisecond are cut off.
		/// </summary>
		[Obsolete("Use Timeout instead")]
		public TimeSpan? SendTimeout {
			get { return Timeout == null ? (TimeSpan?)null : TimeSpan.FromMilliseconds(Timeout.Value); }
			set { Timeout = value == null ? (int?)null : (int)value.Value.TotalMilliseconds; }
		}
		public int? Timeout { get; set; }
		#endregion Options
		public IAuthTokenUtil AuthUtil { get { return _authUtil; } }

		/// <summary>
		/// Fallback order for configuration: the explicit argument, then the one the token util
		/// holds, then the global section instance. A token util is created from the resolved
		/// configuration only when none is given.
		/// </summary>
		public RestClientChannelFactory(ClientConfigurationSection configuration, IvOAuthTokenUtil authUtil = null) {
			if (configuration == null && authUtil != null)
				configuration = authUtil.ClientConfiguration;
			// If not we can ask the configuration manager for the information instead...
			if (configuration == null)
				configuration = ClientConfigurationSection.Instance;
			if (authUtil == null)
				authUtil = new IvOAuthTokenUtil(configuration, null, null);

			_configuration = configuration;
			_authUtil = authUtil;
		}
		public RestClientChannelFactory(IvOAuthTokenUtil authUtil) : this(null, authUtil) { }
		public RestClientChannelFactory() : this((IvOAuthTokenUtil)null) { }

		public T CreateChannel<T>() {
			var config = _configuration.QuasaRoCore;
			// Upload gets its own streamed binding instead of the JSON setup used for all other
			// contracts.
			if (typeof(T) == typeof(IUploadService))
				return (T)((object)CreateUploadServiceChannel(config)); // Upload has special considerations that makes it "fundamentally different" from all other services
			return ChannelWithIssuedToken<T>(config);
		}

		private T ChannelWithIssuedToken<T>(QuasaRoCoreConfigurationElement config) {
			var type = typeof(T).Name;
			// The endpoint path is the contract name without the leading "I", so IImageService
			// maps to "ImageService" under the core address.
			if (type.StartsWith("I")) type = type.Substring(1); // Remove the Interface start "I" from the name...

			// Relative resolution drops the last segment of the base path unless the base address
			// ends with a slash.
			var uri = new Uri(new Uri(config.CurrentAddress), type);

			WebHttpSecurityMode securityMode;
			// Only http and https are accepted; the scheme decides whether transport security is
			// used.
			switch (uri.Scheme.ToLower()) {
				case "https": securityMode = WebHttpSecurityMode.Transport; break;
				case "http": securityMode = WebHttpSecurityMode.None; break;
				default: throw new ConfigurationErrorsException("Unknow scheme " + uri.Scheme + " on uri " + uri);
			}

			var httpBinding = new WebHttpBinding(securityMode) {
				// really large upper limit compared to default (65536) to allow things like reporting of deviations with a stack trace
				MaxReceivedMessageSize = int.MaxValue,
				// This to be able to send real large json requests (mostly related to the image plugin actions)
				ReaderQuotas = new XmlDictionaryReaderQuotas() {
					MaxArrayLength = int.MaxValue,
					MaxBytesPerRead = int.MaxValue,
					MaxNameTableCharCount = int.MaxValue,
					MaxStringContentLength = int.MaxValue
				}
			};
			if (Timeout != null)
				httpBinding.SendTimeout = TimeSpan.FromMilliseconds(Timeout.Value);
			// The raw content mapper lets the JSON behavior handle message bodies itself.
			httpBinding.ContentTypeMapper = new RawMapper();

			var endpointAddress = new EndpointAddress(uri, EndpointIdentity.CreateDnsIdentity(config.Identity));
			var factory = new ChannelFactory<T>(httpBinding, endpointAddress);
			var endpoint = factory.Endpoint;
			endpoint.Behaviors.Add(new IvOAuthClientEndpointBehavior(_authUtil));
			endpoint.Behaviors.Add(new WebHttpBehavior());
			endpoint.Behaviors.Add(new JsonBehavior());
			endpoint.Behaviors.Add(new ErrorHandlerBehavior());
			// Operations without their own WebInvoke get a JSON wrapped-request mapping under
			// their operation name, accepting any HTTP method, so plain contracts work without
			// REST attributes.
			foreach (OperationDescription description in endpoint.Contract.Operations) {
				WebInvokeAttribute webInvokeAttribute = description.Behaviors.Find<WebInvokeAttribute>();
				if (webInvokeAttribute == null) {
					string requestFormat = description.Name;
					webInvokeAttribute = new WebInvokeAttribute {
						BodyStyle = WebMessageBodyStyle.WrappedRequest,
						Method = "*",
						RequestFormat = WebMessageFormat.Json,
						ResponseFormat = WebMessageFormat.Json,
						UriTemplate = requestFormat
					};
					description.Behaviors.Add(webInvokeAttribute);
				}
			}
			return factory.CreateChannel();
		}

		private IUploadService CreateUploadServiceChannel(QuasaRoCoreConfigurationElement config) {
			// Always transport security, so the upload address must be https. Streaming the
			// request keeps large files out of memory; none of the raised size limits, timeout or
			// JSON behavior are applied here.
			var httpBinding = new WebHttpBinding(WebHttpSecurityMode.Transport) {
				TransferMode = TransferMode.StreamedRequest
			};

			var type = typeof(IUploadService).Name;
			if (type.StartsWith("I")) type = type.Substring(1); // Remove the Interface start "I" from the name...

			var uri = new Uri(new Uri(config.CurrentAddress), type);
			var endpointAddress = new EndpointAddress(uri, EndpointIdentity.CreateDnsIdentity(config.Identity));
			var factory = new ChannelFactory<IUploadService>(httpBinding, endpointAddress) {Endpoint = {Behaviors = {new WebHttpBehavior(), new IvOAuthClientEndpointBehavior(_authUtil)}}};
			return factory.CreateChannel();
		}
	}
}
