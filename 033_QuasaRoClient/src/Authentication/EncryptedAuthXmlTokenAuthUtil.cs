/*
 * Obtains a token from an identity provider page by sending the SDK credentials encrypted under a
 * fresh random key. GetIssuerEndPoint is called from the base constructor and turns a configured
 * service address into the address of encryptedissue.aspx. GetToken encrypts a random shared key
 * with the provider certificate. It then encrypts the credentials and acting identity with that
 * key and a salt, and sends both as parameters to that endpoint.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Security.Cryptography.X509Certificates;
using QuasaRo.Client.Configuration;
using QuasaRo.Common.Security;
using Beldavia.Lib;

namespace QuasaRo.Client.Authentication
{
    public class EncryptedAuthXmlTokenAuthUtil : AuthXmlTokenAuthUtilBase
    {
        public EncryptedAuthXmlTokenAuthUtil(ClientConfigurationSection configuration = null) : base(configuration)
        {
        }

        protected override Uri GetIssuerEndPoint(string url)
        {
            // An address that already names encryptedissue.aspx, in any letter case, is used
            // unchanged.
            if (url.IndexOf("encryptedissue.aspx", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return new Uri(url);
            }
            var lastIssueSvc = Regex.Match(url, @"(?<=/)(?:[^/]+/){2}issue.svc", RegexOptions.IgnoreCase);
            if (lastIssueSvc.Success)
            {
                string root = url.Substring(0, lastIssueSvc.Index);
                var rootUri = new Uri(root);
                string absolutePath = VirtualPathUtility.AppendTrailingSlash(rootUri.AbsolutePath) + "encryptedissue.aspx";
                return new Uri(rootUri, absolutePath);
            }
            // Because this runs from the base constructor, an address of neither form makes
            // construction of the object fail.
            throw new ApplicationException("Unknown url " + url + ". Cannot find issue.svc in url");
        }

        protected override string GetToken()
        {
            // A new shared key and salt are drawn for each token request.
            string sharedKey = RandomUtil.GetRandomString(20, 3);
            string salt = RandomUtil.GetRandomString(10, 0);

            // h carries the shared key encrypted with the configured provider certificate. c
            // carries the credentials encrypted with that key and the salt.
            string h = AuthTokenUtil.Encrypt(sharedKey, ClientConfiguration.Authentication.IdentityProvider.Certificate);
            // ActAs takes the name of the calling thread's current principal, so the request names
            // whoever that thread runs as.
            var authToken = new AuthToken
            {
                Username = ClientConfiguration.Authentication.SdkIdentity.Key,
                Password = ClientConfiguration.Authentication.SdkIdentity.Secret,
                ActAs = Thread.CurrentPrincipal.Identity.Name
            };
            string c = AuthTokenUtil.Encrypt(authToken, sharedKey, salt);
            var parameters = new Dictionary<string, string>
            {
                {"h", h},
                {"s", salt},
                {"realm", ClientConfiguration.QuasaRoCore.CurrentAddress},
                {"c", c}
            };
            // The value HttpGet returns becomes the token string that the base class caches.
            return AuthTokenUtil.HttpGet(IssuerEndPoint, parameters);
        }

    }
}
