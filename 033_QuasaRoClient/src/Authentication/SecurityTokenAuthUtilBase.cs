/*
 * Caches an issued security token and its XML form, and renews both through the abstract
 * IssueSecurityToken once TokenExpires passes. GetToken sets TokenExpires to two minutes before
 * the token's own ValidTo, in local time. GetTokenAsXml serializes the token from GetToken with
 * the default WS-Security serializer and keeps the text until that same expiry.
 */
using System;
using System.IdentityModel.Tokens;
using System.IO;
using System.Text;
using System.Xml;
using log4net;
using System.ServiceModel.Security;

namespace QuasaRo.Client.Authentication
{
    public abstract class SecurityTokenAuthUtilBase : XmlTokenAuthUtilBase, ISecurityTokenAuthUtil
    {
        protected static readonly ILog Log = LogManager.GetLogger(typeof (SecurityTokenAuthUtilBase));

        /// <summary>
        /// Renewing this many minutes early replaces a token before it lapses.
        /// </summary>
        private const int TokenExpirationMarginalInMinutes = 2; // Marginal to expired

        private SecurityToken _token;
        private string _tokenXml;

        public SecurityToken GetToken()
        {
            // TokenExpires starts at DateTime.MinValue, so the first call issues a token.
            if (TokenExpires < DateTime.Now)
            {
                if (_token != null)
                {
                    Log.Debug("Token valid to " + _token.ValidTo);
                    Log.Debug("Token soon expiring, renewing");
                    _token = null;
                    _tokenXml = null;
                }
            }

            if (_token == null)
            {
                _token = IssueSecurityToken();
                // Example: a ValidTo of 12:00 UTC on a UTC+1 machine gives 13:00 local, so
                // TokenExpires becomes 12:58.
                TokenExpires = _token.ValidTo.ToLocalTime().Subtract(new TimeSpan(0, TokenExpirationMarginalInMinutes, 0));
            }

            return _token;
        }

        public override string GetTokenAsXml()
        {
            // GetToken also clears the XML when it renews, so a new token is never paired with old
            // XML.
            if (TokenExpires < DateTime.Now)
            {
                _tokenXml = null;
            }

            // An empty string counts as missing here, unlike the null check in GetToken.
            if (string.IsNullOrEmpty(_tokenXml))
            {
                var token = GetToken();
                var sb = new StringBuilder();
                using (var writer = new XmlTextWriter(new StringWriter(sb)))
                {
                    WSSecurityTokenSerializer.DefaultInstance.WriteToken(writer, token);
                }
                _tokenXml = sb.ToString();
            }

            return _tokenXml;
        }

        protected abstract SecurityToken IssueSecurityToken();
    }
}
