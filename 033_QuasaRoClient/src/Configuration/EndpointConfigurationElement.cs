/*
 * Configuration element for a service endpoint: its address, an optional identity string, a
 * certificate element, and a flag that rewrites the address to the scheme and host of the current
 * web request. CurrentAddress reads the request URL from System.Web's current HttpContext and
 * passes it to GetCurrentAddress. That method returns Address unchanged outside a request or when
 * the flag is off.
 */
using System;
using System.Configuration;

namespace QuasaRo.Client.Configuration
{
    public class EndpointConfigurationElement : ConfigurationElement
    {
        private const string AddressPropertyName = "address";
        private const string ReuseHostAndSchemeFromContextName = "reuseHostAndSchemeFromContext";
        private const string CertificatePropertyName = "certificate";
        private const string IdentityPropertyName = "identity";

        [ConfigurationProperty(AddressPropertyName, IsRequired = true)]
        public virtual string Address
        {
            get => this[AddressPropertyName] as string;
            set => this[AddressPropertyName] = value;
        }

        [ConfigurationProperty(ReuseHostAndSchemeFromContextName, IsRequired = false, DefaultValue = false)]
        public bool ReuseHostAndSchemeFromContext
        {
            get => (bool)this[ReuseHostAndSchemeFromContextName];
            set => this[ReuseHostAndSchemeFromContextName] = value;
        }

        [ConfigurationProperty(IdentityPropertyName)]
        public string Identity
        {
            get => this[IdentityPropertyName] as string;
            set => this[IdentityPropertyName] = value;
        }

        [ConfigurationProperty(CertificatePropertyName)]
        public CertificateConfigurationElement CertificateLocation => this[CertificatePropertyName] as CertificateConfigurationElement;

        /// <summary>
        /// The address for the current web request, if any.
        /// </summary>
        public string CurrentAddress => GetCurrentAddress(System.Web.HttpContext.Current?.Request.Url);

        public string GetCurrentAddress(Uri requestUri = null)
        {
            // Returns Address as is when there is no request URI, reuse is off or no address is
            // set. Only past this point must Address be absolute.
            if (requestUri == null || !ReuseHostAndSchemeFromContext || string.IsNullOrEmpty(Address))
            {
                return Address;
            }

            if (!Uri.IsWellFormedUriString(Address, UriKind.Absolute))
            {
                throw new ConfigurationErrorsException("Address needs to be absolute!");
            }

            var uri = new Uri(Address);

            // Keeps Address's path and query but takes the scheme and authority (host and port)
            // from the request. A plain-http request to host h on port 81 with an Address path of
            // /api/ gives the http scheme, "://", then h:81 and /api/.
            return requestUri.Scheme + Uri.SchemeDelimiter + requestUri.Authority + uri.PathAndQuery;
        }
    }
}
