using System;
using System.Threading.Tasks;
using Microsoft.Owin.Security.OAuth;

namespace QuasaRo.UI.Mvc.Security
{
    /// <summary>
    /// Takes the bearer token from "Authorization: Bearer x" or, as the client credentials are
    /// also accepted, from "IVAuthorization: Bearer x".
    /// </summary>
    public class IvOAuthBearerAuthenticationProvider : OAuthBearerAuthenticationProvider
    {
        private const string BearerPrefix = "Bearer ";

        public override Task RequestToken(OAuthRequestTokenContext context)
        {
            if (string.IsNullOrEmpty(context.Token))
            {
                var ivAuthorization = context.Request.Headers["IVAuthorization"];
                if (ivAuthorization != null && ivAuthorization.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    context.Token = ivAuthorization.Substring(BearerPrefix.Length).Trim();
                }
            }
            return base.RequestToken(context);
        }
    }
}
