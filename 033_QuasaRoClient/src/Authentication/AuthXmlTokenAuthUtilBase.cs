/*
 * Caches a token from a subclass-supplied source for 45 minutes and resolves the issuer endpoint
 * once, at construction. The constructor falls back to the shared configuration instance when none
 * is passed. It then calls the abstract GetIssuerEndPoint with the identity provider's current
 * address. GetTokenAsXml fetches again through GetToken whenever the cached string is missing or
 * TokenExpires has passed.
 */
using System;
using QuasaRo.Client.Configuration;

namespace QuasaRo.Client.Authentication
{
    public abstract class AuthXmlTokenAuthUtilBase : XmlTokenAuthUtilBase
    {
        protected abstract Uri GetIssuerEndPoint(string address);
        protected abstract string GetToken();

        protected AuthXmlTokenAuthUtilBase(ClientConfigurationSection configuration = null)
        {
            if (configuration == null)
            {
                configuration = Configuration.ClientConfigurationSection.Instance;
            }
            ClientConfiguration = configuration;
            IssuerEndPoint = GetIssuerEndPoint(ClientConfiguration.Authentication.IdentityProvider.CurrentAddress);
        }

        private string _tokenXml;
        public Uri IssuerEndPoint { get; set; }

        public override string GetTokenAsXml()
        {
            if (TokenExpires < DateTime.Now)
            {
                _tokenXml = null;
            }
            if (_tokenXml == null)
            {
                _tokenXml = GetToken();
                // The expiry is taken from the clock after GetToken returns, so the 45 minutes
                // count from receipt.
                TokenExpires = DateTime.Now.AddMinutes(45);
            }
            return _tokenXml;
        }
    }
}
