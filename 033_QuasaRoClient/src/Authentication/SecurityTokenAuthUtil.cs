/*
 * Requests a symmetric-key token from a WS-Trust 1.3 identity provider, using the configured SDK
 * key and secret as user name and password and the core address as relying party. The base class
 * calls IssueSecurityToken when its cached token is missing or near expiry. IssueSecurityToken
 * builds the request and sends it over a lazily built channel that is rebuilt after a fault. The
 * scheme of the provider address decides the security: http needs a configured certificate and
 * uses message security, while https uses transport security with message credentials.
 * Communication failures are rethrown as QuasaRoException, with any response body from a protocol
 * error appended.
 */
using System;
using System.Configuration;
using System.IdentityModel.Tokens;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using QuasaRo.Client.Configuration;
using QuasaRo.Common;
using Microsoft.IdentityModel.Protocols.WSTrust;
using Microsoft.IdentityModel.Protocols.WSTrust.Bindings;
using Microsoft.IdentityModel.Tokens;

namespace QuasaRo.Client.Authentication
{
    /// <summary>
    /// Provides operations to fetch an Wsfed Bootstrap token.
    /// </summary>
    public class SecurityTokenAuthUtil : SecurityTokenAuthUtilBase
    {
        /// <summary>
        /// An optional token placed in ActAs of every request, so tokens are issued on behalf of
        /// that identity.
        /// </summary>
        private readonly SamlSecurityToken _actAsToken;
        /// <summary>
        /// Kept between calls. Only the Channel property sets or clears it.
        /// </summary>
        private IWSTrustChannelContract _channel;

        /// <summary>
        /// Uses the shared configuration instance and no ActAs token.
        /// </summary>
        public SecurityTokenAuthUtil() : this(ClientConfigurationSection.Instance)
        {
        }

        public SecurityTokenAuthUtil(ClientConfigurationSection clientConfiguration, SamlSecurityToken actAsToken = null)
        {
            // A null configuration is rejected here rather than replaced by the shared instance.
            if (clientConfiguration == null) throw new ArgumentNullException("clientConfiguration");
            ClientConfiguration = clientConfiguration;
            _actAsToken = actAsToken;
        }

        private IWSTrustChannelContract Channel
        {
            get
            {
                // Only a channel that is also an IChannel can report its state. A faulted channel
                // cannot be used again, so it is dropped and rebuilt below.
                if (_channel is IChannel)
                {
                    var channel = _channel as IChannel;
                    if (channel.State == CommunicationState.Faulted)
                    {
                        _channel = null;
                    }
                }
                if (_channel == null)
                {
                    var identityProviderConfiguration = ClientConfiguration.Authentication.IdentityProvider;
                    // A missing provider element or an empty address fails before any channel is
                    // built.
                    if (identityProviderConfiguration == null || string.IsNullOrEmpty(identityProviderConfiguration.CurrentAddress))
                    {
                        throw new ConfigurationErrorsException("No identityProvider is configured in /quasaro.client/authentication/identityProvider");
                    }
                    var identityProviderAddress = new Uri(identityProviderConfiguration.CurrentAddress);
                    X509Certificate2 identityProviderCertificate = null;
                    // Over plain http the certificate is needed to protect the message itself. For
                    // any other scheme it stays null.
                    if (identityProviderAddress.Scheme == Uri.UriSchemeHttp) // encrypted
                    {
                        if (identityProviderConfiguration.Certificate == null)
                        {
                            throw new ConfigurationErrorsException(string.Format("No certificate is provided for identityProvider '{0}'. Specify a service certificate in certificate.", identityProviderAddress));
                        }
                        identityProviderCertificate = identityProviderConfiguration.Certificate;
                    }

                    // The factory is created again each time the channel is rebuilt and is not
                    // kept.
                    var factory = CreateFactory(identityProviderAddress, identityProviderConfiguration.Identity,
                                                identityProviderCertificate,
                                                ClientConfiguration.Authentication.SdkIdentity.Key,
                                                ClientConfiguration.Authentication.SdkIdentity.Secret);
                    _channel = factory.CreateChannel();
                }
                return _channel;
            }
        }

        protected override SecurityToken IssueSecurityToken()
        {
            // The realm serves both as the AppliesTo address and as its DNS identity.
            string realm = ClientConfiguration.QuasaRoCore.CurrentAddress;
            if (string.IsNullOrEmpty(realm))
            {
                throw new ConfigurationErrorsException("Missing configuration for the /quasaro.client/quasaRoCore/@address");
            }

            // An Issue request that asks for a symmetric proof key.
            var request = new RequestSecurityToken
                              {
                                  RequestType = "http://docs.oasis-open.org/ws-sx/ws-trust/200512/Issue",
                                  AppliesTo =
                                      new EndpointAddress(new Uri(realm), EndpointIdentity.CreateDnsIdentity(realm)),
                                  KeyType = "http://docs.oasis-open.org/ws-sx/ws-trust/200512/SymmetricKey",
                              };
            if (_actAsToken != null)
            {
                request.ActAs = new SecurityTokenElement(_actAsToken);
            }
            try
            {
                // Reading Channel here may build or rebuild it. Its configuration errors are not
                // CommunicationExceptions, so they pass through the catch clauses below unchanged.
                return Channel.Issue(request);
            }
            catch (MessageSecurityException msErr)
            {
                // error is FaultException if sts has been configured to return this error when made in this situation
                var fEx = msErr.InnerException as FaultException;
                // Only an inner FaultException becomes a QuasaRoException carrying its message.
                // Any other security failure is rethrown as is.
                if (fEx != null)
                {
                    throw new QuasaRoException(fEx.Message, msErr);
                }
                throw;
            }
            catch (CommunicationException ceErr)
            {
                // MessageSecurityException derives from CommunicationException, so its clause has
                // to stay before this one. Every other communication failure gets this fixed
                // message.
                string message = "Cannot Issue the client authentication token from the Idp. Make sure that the Idp license is valid. If Idp is running in another environment (ie episerver), make sure that the environment has a valid license.";
                // For a ProtocolException that wraps a WebException, the server's response body is
                // added on a new line.
                var protocolException = ceErr as ProtocolException;
                if (protocolException != null)
                {
                    var webResponseString = ExtractResponseString(protocolException.InnerException as System.Net.WebException);
                    if (!string.IsNullOrEmpty(webResponseString))
                    {
                        message = message + Environment.NewLine + webResponseString;
                    }
                }
                throw new QuasaRoException(message, ceErr);
            }
        }

        private string ExtractResponseString(System.Net.WebException webException)
        {
            // Returns null unless the response stream is a MemoryStream. The bytes are decoded as
            // UTF-8 whatever charset the response declared.
            if (webException == null || webException.Response == null) return null;
            var receiveStream = webException.Response.GetResponseStream() as System.IO.MemoryStream;
            if (receiveStream == null) return null;

            byte[] bytes = receiveStream.ToArray();
            return Encoding.UTF8.GetString(bytes);
        }

        private static WSTrustChannelFactory CreateFactory(Uri identityProviderAddress,
                                                           string identityProviderIdentity,
                                                           X509Certificate2 identityProviderCertificate,
                                                           string userName, string password)
        {
            //create the factory
            var endpointAddress = new EndpointAddress(identityProviderAddress,
                                                      EndpointIdentity.CreateDnsIdentity(
                                                          identityProviderIdentity));

            // Any scheme other than https gets message security.
            SecurityMode securityMode = SecurityMode.Message;

            if (identityProviderAddress.Scheme == Uri.UriSchemeHttps) // clear (no encryption)
            {
                securityMode = SecurityMode.TransportWithMessageCredential;
            }

            // The binding authenticates with the user name and password set on the factory
            // credentials below.
            var wcfBinding = new UserNameWSTrustBinding(securityMode, HttpClientCredentialType.Basic);
            var factory = new WSTrustChannelFactory(wcfBinding, endpointAddress) { TrustVersion = TrustVersion.WSTrust13 };
            // Null for https, as set by the Channel property.
            factory.Credentials.ServiceCertificate.DefaultCertificate = identityProviderCertificate;
            factory.Credentials.UserName.UserName = userName;
            factory.Credentials.UserName.Password = password;
            return factory;
        }
    }
}
