using System;
using System.Configuration;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Common.Services;
using Microsoft.IdentityModel.Protocols.WSTrust;

namespace QuasaRo.Client
{
    internal class WcfClientChannelFactory : IClientChannelFactory
    {
        /// <summary>
        /// Shared by every channel this factory builds, so they reuse one cached token until it
        /// expires.
        /// </summary>
        private readonly ISecurityTokenAuthUtil _securityTokenAuthUtil;

        #region ChannelFactorySettings

        /// <summary>
        /// Null leaves the binding's default. It applies only to the federation channels.
        /// </summary>
        public TimeSpan? SendTimeout { get; set; }

        #endregion // ChannelFactorySettings

        public WcfClientChannelFactory() : this(ClientConfigurationSection.Instance)
        {
        }

        public WcfClientChannelFactory(ClientConfigurationSection clientConfiguration, SamlSecurityToken actAsToken = null, ISecurityTokenAuthUtil securityTokenAuthUtil = null)
        {
            if (securityTokenAuthUtil == null)
            {
                // The default token source acts as actAsToken when one is given. actAsToken is
                // ignored when a token source is passed in.
                securityTokenAuthUtil = new SecurityTokenAuthUtil(clientConfiguration, actAsToken);
            }
            _securityTokenAuthUtil = securityTokenAuthUtil;
        }

        public virtual T CreateChannel<T>()
        {
            // Fetched before the upload check, so a token is issued or renewed even for upload
            // channels, which do not use this value.
            var token = GetToken();
            var endpointConfiguration = _securityTokenAuthUtil.ClientConfiguration.QuasaRoCore;
            if (typeof(T) == typeof(IUploadService))
            {
                return (T)CreateUploadServiceChannel(endpointConfiguration);
            }
            return ChannelWithIssuedToken<T>(token, endpointConfiguration);
        }

        private IUploadService CreateUploadServiceChannel(QuasaRoCoreConfigurationElement config)
        {
            // Transport mode needs an https core address. Streaming the request avoids buffering
            // whole uploads.
            var binding = new WebHttpBinding(WebHttpSecurityMode.Transport)
            {
                TransferMode = TransferMode.StreamedRequest
            };
            var serviceName = typeof(IUploadService).Name;
            if (serviceName.StartsWith("I"))
            {
                serviceName = serviceName.Substring(1);
            }
            var serviceUri = new Uri(new Uri(config.CurrentAddress), serviceName);
            return new ChannelFactory<IUploadService>(binding, new EndpointAddress(serviceUri, EndpointIdentity.CreateDnsIdentity(config.Identity)))
            {
                Endpoint =
                {
                    Behaviors=
                    {
                        new WebHttpBehavior(),
                        new SamlClientEndpointBehavior(_securityTokenAuthUtil)
                    }
                }
            }.CreateChannel();
        }
        
        private T ChannelWithIssuedToken<T>(SecurityToken token, EndpointConfigurationElement endpointConfiguration)
        {
            var serviceName = typeof(T).Name;
            if (serviceName.StartsWith("I"))
            {
                serviceName = serviceName.Substring(1);
            }
            var serviceUri = new Uri(new Uri(new Uri(endpointConfiguration.CurrentAddress), @"Wcf/"), serviceName);
            WSFederationHttpSecurityMode mode;
            switch (serviceUri.Scheme.ToLower())
            {
                case "https":
                    mode = WSFederationHttpSecurityMode.TransportWithMessageCredential;
                    break;
                case "http":
                    mode = WSFederationHttpSecurityMode.Message;
                    break;
                default:
                    // Any scheme other than http or https stops here, before a binding is built.
                    throw new ConfigurationErrorsException("Unknow scheme " + serviceUri.Scheme + " on uri " + serviceUri);
            }
            var wcfBinding = new WS2007FederationHttpBinding(mode);
            // Each call carries the issued token itself, with no security session and no
            // negotiation of the service credential. The service certificate must therefore be
            // known in advance for http.
            wcfBinding.Security.Message.EstablishSecurityContext = false;
            wcfBinding.Security.Message.NegotiateServiceCredential = false;
            if (SendTimeout != null)
            {
                wcfBinding.SendTimeout = SendTimeout.Value;
            }
            // Every size limit is raised to the maximum, so large messages, arrays and strings are
            // accepted.
            wcfBinding.MaxReceivedMessageSize = Int32.MaxValue; // 2 Gb
            wcfBinding.ReaderQuotas.MaxArrayLength = Int32.MaxValue;
            wcfBinding.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
            wcfBinding.ReaderQuotas.MaxBytesPerRead = Int32.MaxValue;
            wcfBinding.ReaderQuotas.MaxNameTableCharCount = Int32.MaxValue;
            var endpoint = new EndpointAddress(serviceUri, EndpointIdentity.CreateDnsIdentity(endpointConfiguration.Identity));
            var channelFactory = new ChannelFactory<T>(wcfBinding, endpoint);
            channelFactory.ConfigureChannelFactory();
            // No interactive credential prompt is allowed, so the issued token is the only client
            // credential.
            channelFactory.Credentials.SupportInteractive = false;
            // For http, both the service certificate and its validation mode come from
            // configuration, because message security uses that certificate.
            if (mode == WSFederationHttpSecurityMode.Message)
            {
                channelFactory.Credentials.ServiceCertificate.DefaultCertificate = endpointConfiguration.Certificate;
                var credentials = channelFactory.Endpoint.Behaviors.Find<ClientCredentials>();
                credentials.ServiceCertificate.Authentication.CertificateValidationMode = endpointConfiguration.CertificateLocation.ValidationMode;
            }
            // The token is attached to this channel directly, so the identity provider is not
            // contacted again here.
            return channelFactory.CreateChannelWithIssuedToken(token);
        }

        private SecurityToken GetToken()
        {
            return _securityTokenAuthUtil.GetToken();
        }
    }
}
