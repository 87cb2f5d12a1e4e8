/*
 * Sets up OWIN sign-in: cookie authentication as the default sign-in type, WS-Federation against
 * the configured realm and metadata, and a mapped logout path that signs the user out. The
 * WS-Federation notifications add an approval claim to each validated ticket. Before each redirect
 * to the identity provider they rewrite the wreply parameter and turn a 401 for an already
 * signed-in user into a 403. The default sign-in type is set first so the WS-Federation ticket is
 * issued as the cookie type.
 */
using QuasaRo.Common.Web;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Web.Security;
using Microsoft.IdentityModel.Protocols.WsFederation;
using Microsoft.Owin.Extensions;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.WsFederation;
using Owin;
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web.Helpers;

namespace QuasaRo.Adal.Providers
{
    public static class AdalAuthenticationExtensions
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AdalAuthenticationExtensions));

        public static void UseAdalAuthentication(this IAppBuilder app, AdalConfigHelper config)
        {
            // A missing config fails at startup rather than on the first request.
            if (config == null)
                throw new ArgumentNullException("config");

            app.SetDefaultSignInAsAuthenticationType(CookieAuthenticationDefaults.AuthenticationType);
            var cookieOptions = new AdalCookieAuthenticationOptions(config);
            cookieOptions.CookieName = SecurityManagerFactory.GetCookieName("adal");
            app.UseCookieAuthentication(cookieOptions);

            Log.Debug("adding Ws Federation auth: " + config.Metadata);
            app.UseWsFederationAuthentication(new WsFederationAuthenticationOptions()
            {
                Wtrealm = config.Realm,
                MetadataAddress = config.Metadata,
                Wreply = config.LoggedOutUrl,
                Notifications = new WsFederationAuthenticationNotifications()
                {
                    SecurityTokenValidated = ctx =>
                    {
                        ctx.AuthenticationTicket.Identity.AddClaim(new Claim("http://schemas.quasaro.se/ws/2016/identity/claims/isApproved", "true"));
                        return Task.CompletedTask;
                    },
                    RedirectToIdentityProvider = ctx =>
                    {
                        AdjustWReplyInRedirectToIdentityProvider(ctx, config);

                        // A 401 for a user who is already authenticated means access was refused,
                        // not that a login is needed, so the response becomes 403 and the redirect
                        // to the identity provider is suppressed.
                        if (ctx.OwinContext.Response.StatusCode == 401 && ctx.OwinContext.Authentication.User.Identity.IsAuthenticated)
                        {
                            ctx.OwinContext.Response.StatusCode = 403;
                            ctx.HandleResponse();
                        }
                        return Task.CompletedTask;
                    },
                },
            });

            // Runs the middleware registered above at the Authenticate stage of the IIS integrated
            // pipeline.
            app.UseStageMarker(PipelineStage.Authenticate);

            app.Map(config.LogoutUrl, map => {
                map.Run(ctx =>
                {
                    ctx.Authentication.SignOut();
                    return Task.FromResult(0);
                });
            });

            // Anti-forgery tokens are tied to the name identifier claim of the signed-in identity.
            AntiForgeryConfig.UniqueClaimTypeIdentifier =
                "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier";
        }

        /// <summary>
        /// Leaves wreply untouched when it is missing or not a valid URI. Otherwise it either
        /// forces LoggedOutUrl or rebuilds wreply on the current request's authority.
        /// </summary>
        internal static void AdjustWReplyInRedirectToIdentityProvider(RedirectToIdentityProviderNotification<WsFederationMessage, WsFederationAuthenticationOptions> ctx, AdalConfigHelper helper)
        {
            Uri wReply;
            if (ctx.ProtocolMessage?.Parameters?.ContainsKey("wreply") != true ||
                !Uri.TryCreate(ctx.ProtocolMessage.Parameters["wreply"], UriKind.RelativeOrAbsolute, out wReply))
                return;
            if (helper.ForceLoggedOutUrlAsWReply)
            {
                ctx.ProtocolMessage.Parameters["wreply"] = helper.LoggedOutUrl;
                return;
            }

            // For a relative wreply the authority stays null, so it never matches the request
            // authority and is always prefixed.
            string wreplyAuthority = null;
            string wreplyPath = wReply.OriginalString;
            if (wReply.IsAbsoluteUri)
            {
                wreplyAuthority = wReply.GetLeftPart(UriPartial.Authority);
                // Only the path is kept from an absolute wreply, so its query string and fragment
                // are dropped.
                wreplyPath = wReply.AbsolutePath;
            }

            var requestAuth = ctx.Request.Uri.GetLeftPart(UriPartial.Authority);
            if (helper.ForceHttpsWReply)
            {
                var httpsPrefix = Uri.UriSchemeHttps + Uri.SchemeDelimiter;
                if (!requestAuth.StartsWith(httpsPrefix, StringComparison.InvariantCultureIgnoreCase))
                {
                    var parts = requestAuth.Split(new[] {Uri.SchemeDelimiter}, StringSplitOptions.None);
                    if (parts.Length != 2) throw new Exception("unable to parse requestAuth " + requestAuth);
                    requestAuth = httpsPrefix + parts[1];
                }
            }
            
            if (string.Equals(wreplyAuthority, requestAuth, StringComparison.InvariantCultureIgnoreCase))
                return;

            var replace = string.IsNullOrEmpty(wreplyPath) || !wreplyPath.StartsWith("/");
            if (requestAuth.EndsWith("/"))
                replace = false;
            var expected = requestAuth + (replace ? "/" : "") + wreplyPath;
            ctx.ProtocolMessage.Parameters["wreply"] = expected;
        }
    }
}
