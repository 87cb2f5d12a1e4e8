// Stand-in for the Owin / Microsoft.Owin (Katana) packages, which no registry serves:
// Microsoft.Owin.Security.WsFederation. A 401 challenge redirects to the identity provider's sign-in URL
// (from the federation metadata); the token it posts back is validated with the served
// Microsoft.IdentityModel SAML handlers against the metadata's issuer and signing keys and the realm, and signed
// in under SignInAsAuthenticationType; a sign-out redirects to the provider's sign-out URL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.WsFederation;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.Tokens.Saml;
using Microsoft.IdentityModel.Tokens.Saml2;
using Microsoft.Owin;
using Microsoft.Owin.Extensions;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataHandler.Encoder;
using Microsoft.Owin.Security.DataProtection;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.WsFederation;
using Newtonsoft.Json;

namespace Microsoft.Owin.Security.WsFederation
{
    public static class WsFederationAuthenticationDefaults
    {
        public const string AuthenticationType = "Federation";
        public const string Caption = "WsFederation";
        internal const string WctxKey = "WsFedOwinState";
    }

    public class WsFederationAuthenticationNotifications
    {
        public WsFederationAuthenticationNotifications()
        {
            AuthenticationFailed = notification => Task.FromResult(0);
            MessageReceived = notification => Task.FromResult(0);
            SecurityTokenReceived = notification => Task.FromResult(0);
            SecurityTokenValidated = notification => Task.FromResult(0);
            RedirectToIdentityProvider = notification => Task.FromResult(0);
        }

        public Func<AuthenticationFailedNotification<WsFederationMessage, WsFederationAuthenticationOptions>, Task> AuthenticationFailed { get; set; }
        public Func<MessageReceivedNotification<WsFederationMessage, WsFederationAuthenticationOptions>, Task> MessageReceived { get; set; }
        public Func<RedirectToIdentityProviderNotification<WsFederationMessage, WsFederationAuthenticationOptions>, Task> RedirectToIdentityProvider { get; set; }
        public Func<SecurityTokenReceivedNotification<WsFederationMessage, WsFederationAuthenticationOptions>, Task> SecurityTokenReceived { get; set; }
        public Func<SecurityTokenValidatedNotification<WsFederationMessage, WsFederationAuthenticationOptions>, Task> SecurityTokenValidated { get; set; }
    }

    public class WsFederationAuthenticationOptions : AuthenticationOptions
    {
        public WsFederationAuthenticationOptions()
            : this(WsFederationAuthenticationDefaults.AuthenticationType)
        {
        }

        public WsFederationAuthenticationOptions(string authenticationType)
            : base(authenticationType)
        {
            AuthenticationMode = AuthenticationMode.Active;
            Description.Caption = WsFederationAuthenticationDefaults.Caption;
            TokenValidationParameters = new TokenValidationParameters();
            UseTokenLifetime = true;
            RefreshOnIssuerKeyNotFound = true;
        }

        public string Caption
        {
            get { return Description.Caption; }
            set { Description.Caption = value; }
        }

        public string Wtrealm { get; set; }
        public string Wreply { get; set; }
        public string SignOutWreply { get; set; }
        public string MetadataAddress { get; set; }
        public PathString CallbackPath { get; set; }
        public WsFederationConfiguration Configuration { get; set; }
        public IConfigurationManager<WsFederationConfiguration> ConfigurationManager { get; set; }
        public WsFederationAuthenticationNotifications Notifications { get; set; }
        public string SignInAsAuthenticationType { get; set; }
        public TokenValidationParameters TokenValidationParameters { get; set; }
        public ISecureDataFormat<AuthenticationProperties> StateDataFormat { get; set; }
        public bool UseTokenLifetime { get; set; }
        public bool RefreshOnIssuerKeyNotFound { get; set; }
    }

    public class WsFederationAuthenticationMiddleware : AuthenticationMiddleware<WsFederationAuthenticationOptions>
    {
        public WsFederationAuthenticationMiddleware(OwinMiddleware next, global::Owin.IAppBuilder app, WsFederationAuthenticationOptions options)
            : base(next, options)
        {
            if (string.IsNullOrEmpty(Options.SignInAsAuthenticationType))
            {
                Options.SignInAsAuthenticationType = global::Owin.AppBuilderSecurityExtensions.GetDefaultSignInAsAuthenticationType(app);
            }
            if (Options.Notifications == null)
            {
                Options.Notifications = new WsFederationAuthenticationNotifications();
            }
            if (Options.StateDataFormat == null)
            {
                Options.StateDataFormat = new PropertiesDataFormat(global::Owin.AppBuilderDataProtectionExtensions.CreateDataProtector(app,
                    typeof(WsFederationAuthenticationMiddleware).FullName, Options.AuthenticationType, "v1"));
            }
            if (Options.ConfigurationManager == null && Options.Configuration == null)
            {
                if (string.IsNullOrWhiteSpace(Options.MetadataAddress))
                {
                    throw new InvalidOperationException("Options.MetadataAddress must be provided when Options.Configuration is not set.");
                }
                Options.ConfigurationManager = new ConfigurationManager<WsFederationConfiguration>(Options.MetadataAddress, new WsFederationConfigurationRetriever());
            }
        }

        protected override AuthenticationHandler<WsFederationAuthenticationOptions> CreateHandler()
        {
            return new WsFederationAuthenticationHandler();
        }
    }

    /// <summary>AuthenticationProperties as JSON, protected with the data protector.</summary>
    internal class PropertiesDataFormat : ISecureDataFormat<AuthenticationProperties>
    {
        private readonly IDataProtector _protector;

        public PropertiesDataFormat(IDataProtector protector)
        {
            _protector = protector;
        }

        public string Protect(AuthenticationProperties data)
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data.Dictionary));
            return TextEncodings.Base64Url.Encode(_protector.Protect(json));
        }

        public AuthenticationProperties Unprotect(string protectedText)
        {
            try
            {
                byte[] json = _protector.Unprotect(TextEncodings.Base64Url.Decode(protectedText));
                return json == null ? null : new AuthenticationProperties(JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(json)));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    internal class WsFederationAuthenticationHandler : AuthenticationHandler<WsFederationAuthenticationOptions>
    {
        private Task<WsFederationConfiguration> GetConfigurationAsync()
        {
            return Options.Configuration != null
                ? Task.FromResult(Options.Configuration)
                : Options.ConfigurationManager.GetConfigurationAsync(CancellationToken.None);
        }

        /// <summary>The reply of the identity provider (a form POST to the callback path) signs the user in and redirects to where the challenge started.</summary>
        public override async Task<bool> InvokeAsync()
        {
            if (Options.CallbackPath.HasValue && Options.CallbackPath != Request.PathBase + Request.Path)
            {
                return false;
            }
            AuthenticationTicket ticket = await AuthenticateAsync();
            if (ticket == null)
            {
                return false;
            }
            Context.Authentication.SignIn(ticket.Properties, ticket.Identity);
            if (!string.IsNullOrEmpty(ticket.Properties.RedirectUri))
            {
                Response.Redirect(ticket.Properties.RedirectUri);
            }
            return true;
        }

        protected override async Task<AuthenticationTicket> AuthenticateCoreAsync()
        {
            if (!string.Equals(Request.Method, "POST", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrEmpty(Request.ContentType)
                || !Request.ContentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase)
                || Request.Body == null)
            {
                return null;
            }

            IFormCollection form = await Request.ReadFormAsync();
            var message = new WsFederationMessage(form.Select(p => new KeyValuePair<string, string[]>(p.Key, p.Value)));
            if (!message.IsSignInMessage)
            {
                return null;
            }

            try
            {
                var messageReceived = new MessageReceivedNotification<WsFederationMessage, WsFederationAuthenticationOptions>(Context, Options) { ProtocolMessage = message };
                await Options.Notifications.MessageReceived(messageReceived);
                if (messageReceived.HandledResponse || messageReceived.Skipped) return null;

                string token = message.GetToken();
                if (string.IsNullOrWhiteSpace(token))
                {
                    throw new InvalidOperationException("The WS-Federation sign-in message holds no token.");
                }

                var tokenReceived = new SecurityTokenReceivedNotification<WsFederationMessage, WsFederationAuthenticationOptions>(Context, Options) { ProtocolMessage = message };
                await Options.Notifications.SecurityTokenReceived(tokenReceived);
                if (tokenReceived.HandledResponse || tokenReceived.Skipped) return null;

                WsFederationConfiguration configuration = await GetConfigurationAsync();
                TokenValidationParameters tvp = Options.TokenValidationParameters.Clone();
                if (string.IsNullOrEmpty(tvp.ValidAudience) && tvp.ValidAudiences == null)
                {
                    tvp.ValidAudience = Options.Wtrealm;
                }
                if (string.IsNullOrEmpty(tvp.ValidIssuer) && tvp.ValidIssuers == null)
                {
                    tvp.ValidIssuer = configuration.Issuer;
                }
                tvp.IssuerSigningKeys = tvp.IssuerSigningKeys == null ? configuration.SigningKeys : tvp.IssuerSigningKeys.Concat(configuration.SigningKeys).ToList();

                SecurityToken validatedToken = null;
                ClaimsPrincipal principal = null;
                foreach (ISecurityTokenValidator validator in new ISecurityTokenValidator[] { new Saml2SecurityTokenHandler(), new SamlSecurityTokenHandler() })
                {
                    if (validator.CanReadToken(token))
                    {
                        principal = validator.ValidateToken(token, tvp, out validatedToken);
                        break;
                    }
                }
                if (principal == null)
                {
                    throw new SecurityTokenException("The token of the WS-Federation sign-in message cannot be read.");
                }

                var claimsIdentity = (ClaimsIdentity)principal.Identity;
                var identity = new ClaimsIdentity(claimsIdentity.Claims, Options.SignInAsAuthenticationType, claimsIdentity.NameClaimType, claimsIdentity.RoleClaimType);

                AuthenticationProperties properties = null;
                if (!string.IsNullOrEmpty(message.Wctx))
                {
                    string state = message.Wctx.Split('&')
                        .Select(p => p.Split(new[] { '=' }, 2))
                        .Where(p => p.Length == 2 && p[0] == WsFederationAuthenticationDefaults.WctxKey)
                        .Select(p => Uri.UnescapeDataString(p[1]))
                        .FirstOrDefault();
                    if (state != null) properties = Options.StateDataFormat.Unprotect(state);
                }
                properties = properties ?? new AuthenticationProperties();

                if (Options.UseTokenLifetime && validatedToken != null)
                {
                    if (validatedToken.ValidFrom != DateTime.MinValue) properties.IssuedUtc = validatedToken.ValidFrom.ToUniversalTime();
                    if (validatedToken.ValidTo != DateTime.MinValue) properties.ExpiresUtc = validatedToken.ValidTo.ToUniversalTime();
                    properties.AllowRefresh = false;
                }

                var tokenValidated = new SecurityTokenValidatedNotification<WsFederationMessage, WsFederationAuthenticationOptions>(Context, Options)
                {
                    AuthenticationTicket = new AuthenticationTicket(identity, properties),
                    ProtocolMessage = message
                };
                await Options.Notifications.SecurityTokenValidated(tokenValidated);
                if (tokenValidated.HandledResponse || tokenValidated.Skipped) return null;
                return tokenValidated.AuthenticationTicket;
            }
            catch (Exception exception)
            {
                if (Options.RefreshOnIssuerKeyNotFound && exception is SecurityTokenSignatureKeyNotFoundException && Options.ConfigurationManager != null)
                {
                    Options.ConfigurationManager.RequestRefresh();
                }
                var failed = new AuthenticationFailedNotification<WsFederationMessage, WsFederationAuthenticationOptions>(Context, Options)
                {
                    ProtocolMessage = message,
                    Exception = exception
                };
                await Options.Notifications.AuthenticationFailed(failed);
                if (failed.HandledResponse || failed.Skipped) return null;
                throw;
            }
        }

        protected override async Task ApplyResponseChallengeAsync()
        {
            if (Response.StatusCode != 401)
            {
                return;
            }
            AuthenticationResponseChallenge challenge = LookupChallenge(Options.AuthenticationType, Options.AuthenticationMode);
            if (challenge == null)
            {
                return;
            }

            string baseUri = Request.Scheme + Uri.SchemeDelimiter + Request.Host + Request.PathBase;
            string currentUri = baseUri + Request.Path + Request.QueryString;
            AuthenticationProperties properties = challenge.Properties;
            if (string.IsNullOrEmpty(properties.RedirectUri))
            {
                properties.RedirectUri = currentUri;
            }

            WsFederationConfiguration configuration = await GetConfigurationAsync();
            var message = new WsFederationMessage
            {
                IssuerAddress = configuration.TokenEndpoint ?? string.Empty,
                Wtrealm = Options.Wtrealm,
                Wctx = WsFederationAuthenticationDefaults.WctxKey + "=" + Uri.EscapeDataString(Options.StateDataFormat.Protect(properties)),
                Wa = WsFederationConstants.WsFederationActions.SignIn,
            };
            if (!string.IsNullOrWhiteSpace(Options.Wreply))
            {
                message.Wreply = Options.Wreply;
            }

            var notification = new RedirectToIdentityProviderNotification<WsFederationMessage, WsFederationAuthenticationOptions>(Context, Options)
            {
                ProtocolMessage = message
            };
            await Options.Notifications.RedirectToIdentityProvider(notification);
            if (!notification.HandledResponse)
            {
                Response.Redirect(notification.ProtocolMessage.CreateSignInUrl());
            }
        }

        protected override async Task ApplyResponseGrantAsync()
        {
            AuthenticationResponseRevoke signout = LookupSignOut(Options.AuthenticationType, Options.AuthenticationMode);
            if (signout == null)
            {
                return;
            }

            WsFederationConfiguration configuration = await GetConfigurationAsync();
            var message = new WsFederationMessage
            {
                IssuerAddress = configuration.TokenEndpoint ?? string.Empty,
                Wtrealm = Options.Wtrealm,
                Wa = WsFederationConstants.WsFederationActions.SignOut,
            };
            string wreply = signout.Properties != null && !string.IsNullOrEmpty(signout.Properties.RedirectUri)
                ? signout.Properties.RedirectUri
                : Options.SignOutWreply ?? Options.Wreply;
            if (!string.IsNullOrWhiteSpace(wreply))
            {
                message.Wreply = wreply;
            }

            var notification = new RedirectToIdentityProviderNotification<WsFederationMessage, WsFederationAuthenticationOptions>(Context, Options)
            {
                ProtocolMessage = message
            };
            await Options.Notifications.RedirectToIdentityProvider(notification);
            if (!notification.HandledResponse)
            {
                Response.Redirect(notification.ProtocolMessage.CreateSignOutUrl());
            }
        }
    }
}

namespace Owin
{
    public static class WsFederationAuthenticationExtensions
    {
        public static IAppBuilder UseWsFederationAuthentication(this IAppBuilder app, WsFederationAuthenticationOptions options)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            if (options == null) throw new ArgumentNullException(nameof(options));
            app.Use(typeof(WsFederationAuthenticationMiddleware), app, options);
            return app;
        }
    }
}
