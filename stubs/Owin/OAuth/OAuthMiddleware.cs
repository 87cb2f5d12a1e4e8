// Stand-in for the Owin / Microsoft.Owin (Katana) packages, which no registry serves:
// the OAuth 2.0 authorization server (token and authorize endpoints) and bearer authentication middleware.
// Grants are decided by the application's OAuthAuthorizationServerProvider; tokens are made and read back by the
// configured token providers, else protected with System.Web's MachineKey.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Extensions;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthAuthorizationServerMiddleware : AuthenticationMiddleware<OAuthAuthorizationServerOptions>
    {
        public OAuthAuthorizationServerMiddleware(OwinMiddleware next, global::Owin.IAppBuilder app, OAuthAuthorizationServerOptions options)
            : base(next, options)
        {
            if (Options.Provider == null) Options.Provider = new OAuthAuthorizationServerProvider();
            if (Options.AuthorizationCodeFormat == null)
                Options.AuthorizationCodeFormat = new TicketDataFormat(global::Owin.AppBuilderDataProtectionExtensions.CreateDataProtector(app, typeof(OAuthAuthorizationServerMiddleware).FullName, "Authentication_Code", "v1"));
            if (Options.AccessTokenFormat == null)
                Options.AccessTokenFormat = new TicketDataFormat(global::Owin.AppBuilderDataProtectionExtensions.CreateDataProtector(app, "Microsoft.Owin.Security.OAuth", "Access_Token", "v1"));
            if (Options.RefreshTokenFormat == null)
                Options.RefreshTokenFormat = new TicketDataFormat(global::Owin.AppBuilderDataProtectionExtensions.CreateDataProtector(app, typeof(OAuthAuthorizationServerMiddleware).Namespace, "Refresh_Token", "v1"));
            if (Options.AuthorizationCodeProvider == null) Options.AuthorizationCodeProvider = new AuthenticationTokenProvider();
            if (Options.AccessTokenProvider == null) Options.AccessTokenProvider = new AuthenticationTokenProvider();
            if (Options.RefreshTokenProvider == null) Options.RefreshTokenProvider = new AuthenticationTokenProvider();
        }

        protected override AuthenticationHandler<OAuthAuthorizationServerOptions> CreateHandler()
        {
            return new OAuthAuthorizationServerHandler();
        }
    }

    internal class OAuthAuthorizationServerHandler : AuthenticationHandler<OAuthAuthorizationServerOptions>
    {
        private AuthorizeEndpointRequest _authorizeEndpointRequest;
        private OAuthValidateClientRedirectUriContext _clientContext;

        protected override Task<AuthenticationTicket> AuthenticateCoreAsync()
        {
            return Task.FromResult<AuthenticationTicket>(null);
        }

        public override async Task<bool> InvokeAsync()
        {
            var matchRequestContext = new OAuthMatchEndpointContext(Context, Options);
            if (Options.AuthorizeEndpointPath.HasValue && Options.AuthorizeEndpointPath == Request.Path)
                matchRequestContext.MatchesAuthorizeEndpoint();
            else if (Options.TokenEndpointPath.HasValue && Options.TokenEndpointPath == Request.Path)
                matchRequestContext.MatchesTokenEndpoint();

            await Options.Provider.MatchEndpoint(matchRequestContext);
            if (matchRequestContext.IsRequestCompleted)
            {
                return true;
            }

            if (matchRequestContext.IsAuthorizeEndpoint || matchRequestContext.IsTokenEndpoint)
            {
                if (!Options.AllowInsecureHttp && string.Equals(Request.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
                {
                    // Endpoints answer over https only, unless AllowInsecureHttp.
                    return false;
                }
                if (matchRequestContext.IsAuthorizeEndpoint)
                {
                    return await InvokeAuthorizeEndpointAsync();
                }
                await InvokeTokenEndpointAsync();
                return true;
            }
            return false;
        }

        private async Task<bool> InvokeAuthorizeEndpointAsync()
        {
            var authorizeRequest = new AuthorizeEndpointRequest(Request.Query);
            var clientContext = new OAuthValidateClientRedirectUriContext(Context, Options, authorizeRequest.ClientId, authorizeRequest.RedirectUri);

            if (!string.IsNullOrEmpty(authorizeRequest.RedirectUri))
            {
                Uri validatingUri;
                if (!Uri.TryCreate(authorizeRequest.RedirectUri, UriKind.Absolute, out validatingUri) || !string.IsNullOrEmpty(validatingUri.Fragment))
                {
                    clientContext.SetError("invalid_request");
                    return await SendErrorRedirectAsync(clientContext, clientContext);
                }
            }

            await Options.Provider.ValidateClientRedirectUri(clientContext);
            if (!clientContext.IsValidated)
            {
                return await SendErrorRedirectAsync(clientContext, clientContext);
            }

            var validatingContext = new OAuthValidateAuthorizeRequestContext(Context, Options, authorizeRequest, clientContext);
            if (string.IsNullOrEmpty(authorizeRequest.ResponseType))
            {
                validatingContext.SetError("invalid_request");
            }
            else if (!authorizeRequest.IsAuthorizationCodeGrantType && !authorizeRequest.IsImplicitGrantType)
            {
                validatingContext.SetError("unsupported_response_type");
            }
            else
            {
                await Options.Provider.ValidateAuthorizeRequest(validatingContext);
            }

            if (!validatingContext.IsValidated)
            {
                return await SendErrorRedirectAsync(clientContext, validatingContext);
            }

            _clientContext = clientContext;
            _authorizeEndpointRequest = authorizeRequest;

            var authorizeEndpointContext = new OAuthAuthorizeEndpointContext(Context, Options, authorizeRequest);
            await Options.Provider.AuthorizeEndpoint(authorizeEndpointContext);
            return authorizeEndpointContext.IsRequestCompleted;
        }

        /// <summary>After an authorize request, a sign-in of this authentication type issues the code (or token) to the redirect uri.</summary>
        protected override async Task ApplyResponseGrantAsync()
        {
            if (_authorizeEndpointRequest == null) return;
            AuthenticationResponseGrant signin = LookupSignIn(Options.AuthenticationType);
            if (signin == null) return;

            string location = _clientContext.RedirectUri;
            DateTimeOffset currentUtc = DateTimeOffset.UtcNow;
            var properties = new AuthenticationProperties(new Dictionary<string, string>(signin.Properties?.Dictionary ?? new Dictionary<string, string>(), StringComparer.Ordinal));
            properties.IssuedUtc = currentUtc;
            var parameters = new List<KeyValuePair<string, string>>();

            if (_authorizeEndpointRequest.IsAuthorizationCodeGrantType)
            {
                properties.ExpiresUtc = currentUtc.Add(Options.AuthorizationCodeExpireTimeSpan);
                properties.Dictionary["client_id"] = _authorizeEndpointRequest.ClientId;
                if (!string.IsNullOrEmpty(_authorizeEndpointRequest.RedirectUri))
                {
                    properties.Dictionary["redirect_uri"] = _authorizeEndpointRequest.RedirectUri;
                }
                var context = new AuthenticationTokenCreateContext(Context, Options.AuthorizationCodeFormat, new AuthenticationTicket(signin.Identity, properties));
                await Options.AuthorizationCodeProvider.CreateAsync(context);
                string code = context.Token;
                if (string.IsNullOrEmpty(code)) return;
                parameters.Add(new KeyValuePair<string, string>("code", code));
            }
            else
            {
                properties.ExpiresUtc = currentUtc.Add(Options.AccessTokenExpireTimeSpan);
                var context = new AuthenticationTokenCreateContext(Context, Options.AccessTokenFormat, new AuthenticationTicket(signin.Identity, properties));
                await Options.AccessTokenProvider.CreateAsync(context);
                string accessToken = context.Token ?? context.SerializeTicket();
                parameters.Add(new KeyValuePair<string, string>("access_token", accessToken));
                parameters.Add(new KeyValuePair<string, string>("token_type", "bearer"));
                parameters.Add(new KeyValuePair<string, string>("expires_in", ((long)Options.AccessTokenExpireTimeSpan.TotalSeconds).ToString(CultureInfo.InvariantCulture)));
            }
            if (!string.IsNullOrEmpty(_authorizeEndpointRequest.State))
            {
                parameters.Add(new KeyValuePair<string, string>("state", _authorizeEndpointRequest.State));
            }
            string query = string.Join("&", parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            location += _authorizeEndpointRequest.IsAuthorizationCodeGrantType
                ? (location.Contains("?") ? "&" : "?") + query
                : "#" + query;
            Response.Redirect(location);
        }

        private async Task InvokeTokenEndpointAsync()
        {
            DateTimeOffset currentUtc = DateTimeOffset.UtcNow;
            IFormCollection form = await Request.ReadFormAsync();

            var clientContext = new OAuthValidateClientAuthenticationContext(Context, Options, form);
            await Options.Provider.ValidateClientAuthentication(clientContext);
            if (!clientContext.IsValidated)
            {
                if (!clientContext.HasError) clientContext.SetError("invalid_client");
                await SendErrorAsJsonAsync(clientContext);
                return;
            }

            var tokenEndpointRequest = new TokenEndpointRequest(form);
            var validatingContext = new OAuthValidateTokenRequestContext(Context, Options, tokenEndpointRequest, clientContext);

            AuthenticationTicket ticket = null;
            if (tokenEndpointRequest.IsAuthorizationCodeGrantType)
                ticket = await InvokeTokenEndpointAuthorizationCodeGrantAsync(validatingContext, currentUtc);
            else if (tokenEndpointRequest.IsResourceOwnerPasswordCredentialsGrantType)
                ticket = await InvokeTokenEndpointResourceOwnerPasswordCredentialsGrantAsync(validatingContext, currentUtc);
            else if (tokenEndpointRequest.IsClientCredentialsGrantType)
                ticket = await InvokeTokenEndpointClientCredentialsGrantAsync(validatingContext, currentUtc);
            else if (tokenEndpointRequest.IsRefreshTokenGrantType)
                ticket = await InvokeTokenEndpointRefreshTokenGrantAsync(validatingContext, currentUtc);
            else if (tokenEndpointRequest.IsCustomExtensionGrantType)
                ticket = await InvokeTokenEndpointCustomGrantAsync(validatingContext, currentUtc);
            else
                validatingContext.SetError("unsupported_grant_type");

            if (ticket == null)
            {
                await SendErrorAsJsonAsync(validatingContext);
                return;
            }

            ticket.Properties.IssuedUtc = currentUtc;
            ticket.Properties.ExpiresUtc = currentUtc.Add(Options.AccessTokenExpireTimeSpan);

            var tokenEndpointContext = new OAuthTokenEndpointContext(Context, Options, ticket, tokenEndpointRequest);
            await Options.Provider.TokenEndpoint(tokenEndpointContext);
            if (tokenEndpointContext.TokenIssued)
            {
                ticket = new AuthenticationTicket(tokenEndpointContext.Identity, tokenEndpointContext.Properties);
            }
            else
            {
                validatingContext.SetError("invalid_grant");
                await SendErrorAsJsonAsync(validatingContext);
                return;
            }

            var accessTokenContext = new AuthenticationTokenCreateContext(Context, Options.AccessTokenFormat, ticket);
            await Options.AccessTokenProvider.CreateAsync(accessTokenContext);
            string accessToken = accessTokenContext.Token;
            if (string.IsNullOrEmpty(accessToken))
            {
                accessToken = accessTokenContext.SerializeTicket();
            }
            DateTimeOffset? accessTokenExpiresUtc = ticket.Properties.ExpiresUtc;

            var refreshTokenCreateContext = new AuthenticationTokenCreateContext(Context, Options.RefreshTokenFormat, accessTokenContext.Ticket);
            await Options.RefreshTokenProvider.CreateAsync(refreshTokenCreateContext);
            string refreshToken = refreshTokenCreateContext.Token;

            var tokenEndpointResponseContext = new OAuthTokenEndpointResponseContext(Context, Options, ticket, tokenEndpointRequest, accessToken, tokenEndpointContext.AdditionalResponseParameters);
            await Options.Provider.TokenEndpointResponse(tokenEndpointResponseContext);

            var response = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["access_token"] = accessToken,
                ["token_type"] = "bearer",
            };
            if (accessTokenExpiresUtc.HasValue)
            {
                TimeSpan expiresTimeSpan = accessTokenExpiresUtc.Value - currentUtc;
                var expiresIn = (long)expiresTimeSpan.TotalSeconds;
                if (expiresIn > 0)
                {
                    response["expires_in"] = expiresIn;
                }
            }
            if (!string.IsNullOrEmpty(refreshToken))
            {
                response["refresh_token"] = refreshToken;
            }
            foreach (KeyValuePair<string, object> additional in tokenEndpointResponseContext.AdditionalResponseParameters)
            {
                response[additional.Key] = additional.Value;
            }

            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response));
            Response.ContentType = "application/json;charset=UTF-8";
            Response.Headers.Set("Cache-Control", "no-cache");
            Response.Headers.Set("Pragma", "no-cache");
            Response.Headers.Set("Expires", "-1");
            Response.ContentLength = body.Length;
            await Response.WriteAsync(body, Request.CallCancelled);
        }

        private async Task<AuthenticationTicket> InvokeTokenEndpointAuthorizationCodeGrantAsync(OAuthValidateTokenRequestContext validatingContext, DateTimeOffset currentUtc)
        {
            TokenEndpointRequest tokenEndpointRequest = validatingContext.TokenRequest;
            var authorizationCodeContext = new AuthenticationTokenReceiveContext(Context, Options.AuthorizationCodeFormat, tokenEndpointRequest.AuthorizationCodeGrant.Code ?? string.Empty);
            await Options.AuthorizationCodeProvider.ReceiveAsync(authorizationCodeContext);
            AuthenticationTicket ticket = authorizationCodeContext.Ticket;

            if (ticket == null || !ticket.Properties.ExpiresUtc.HasValue || ticket.Properties.ExpiresUtc < currentUtc)
            {
                validatingContext.SetError("invalid_grant");
                return null;
            }

            string clientId;
            if (!ticket.Properties.Dictionary.TryGetValue("client_id", out clientId) ||
                !string.Equals(clientId, validatingContext.ClientContext.ClientId, StringComparison.Ordinal))
            {
                validatingContext.SetError("invalid_grant");
                return null;
            }

            string redirectUri;
            if (ticket.Properties.Dictionary.TryGetValue("redirect_uri", out redirectUri))
            {
                ticket.Properties.Dictionary.Remove("redirect_uri");
                if (!string.Equals(redirectUri, tokenEndpointRequest.AuthorizationCodeGrant.RedirectUri, StringComparison.Ordinal))
                {
                    validatingContext.SetError("invalid_grant");
                    return null;
                }
            }

            await Options.Provider.ValidateTokenRequest(validatingContext);
            var grantContext = new OAuthGrantAuthorizationCodeContext(Context, Options, ticket);
            if (validatingContext.IsValidated)
            {
                await Options.Provider.GrantAuthorizationCode(grantContext);
            }
            return ReturnOutcome(validatingContext, grantContext, grantContext.Ticket, "invalid_grant");
        }

        private async Task<AuthenticationTicket> InvokeTokenEndpointResourceOwnerPasswordCredentialsGrantAsync(OAuthValidateTokenRequestContext validatingContext, DateTimeOffset currentUtc)
        {
            TokenEndpointRequest tokenEndpointRequest = validatingContext.TokenRequest;
            await Options.Provider.ValidateTokenRequest(validatingContext);
            var grantContext = new OAuthGrantResourceOwnerCredentialsContext(Context, Options, validatingContext.ClientContext.ClientId,
                tokenEndpointRequest.ResourceOwnerPasswordCredentialsGrant.UserName,
                tokenEndpointRequest.ResourceOwnerPasswordCredentialsGrant.Password,
                tokenEndpointRequest.ResourceOwnerPasswordCredentialsGrant.Scope);
            if (validatingContext.IsValidated)
            {
                await Options.Provider.GrantResourceOwnerCredentials(grantContext);
            }
            return ReturnOutcome(validatingContext, grantContext, grantContext.Ticket, "invalid_grant");
        }

        private async Task<AuthenticationTicket> InvokeTokenEndpointClientCredentialsGrantAsync(OAuthValidateTokenRequestContext validatingContext, DateTimeOffset currentUtc)
        {
            TokenEndpointRequest tokenEndpointRequest = validatingContext.TokenRequest;
            await Options.Provider.ValidateTokenRequest(validatingContext);
            if (!validatingContext.IsValidated)
            {
                return null;
            }
            var grantContext = new OAuthGrantClientCredentialsContext(Context, Options, validatingContext.ClientContext.ClientId, tokenEndpointRequest.ClientCredentialsGrant.Scope);
            await Options.Provider.GrantClientCredentials(grantContext);
            return ReturnOutcome(validatingContext, grantContext, grantContext.Ticket, "unauthorized_client");
        }

        private async Task<AuthenticationTicket> InvokeTokenEndpointRefreshTokenGrantAsync(OAuthValidateTokenRequestContext validatingContext, DateTimeOffset currentUtc)
        {
            TokenEndpointRequest tokenEndpointRequest = validatingContext.TokenRequest;
            var refreshTokenContext = new AuthenticationTokenReceiveContext(Context, Options.RefreshTokenFormat, tokenEndpointRequest.RefreshTokenGrant.RefreshToken ?? string.Empty);
            await Options.RefreshTokenProvider.ReceiveAsync(refreshTokenContext);
            AuthenticationTicket ticket = refreshTokenContext.Ticket;

            if (ticket == null || !ticket.Properties.ExpiresUtc.HasValue || ticket.Properties.ExpiresUtc < currentUtc)
            {
                validatingContext.SetError("invalid_grant");
                return null;
            }

            await Options.Provider.ValidateTokenRequest(validatingContext);
            var grantContext = new OAuthGrantRefreshTokenContext(Context, Options, ticket, validatingContext.ClientContext.ClientId);
            if (validatingContext.IsValidated)
            {
                await Options.Provider.GrantRefreshToken(grantContext);
            }
            return ReturnOutcome(validatingContext, grantContext, grantContext.Ticket, "invalid_grant");
        }

        private async Task<AuthenticationTicket> InvokeTokenEndpointCustomGrantAsync(OAuthValidateTokenRequestContext validatingContext, DateTimeOffset currentUtc)
        {
            TokenEndpointRequest tokenEndpointRequest = validatingContext.TokenRequest;
            await Options.Provider.ValidateTokenRequest(validatingContext);
            var grantContext = new OAuthGrantCustomExtensionContext(Context, Options, validatingContext.ClientContext.ClientId,
                tokenEndpointRequest.GrantType, tokenEndpointRequest.CustomExtensionGrant.Parameters);
            if (validatingContext.IsValidated)
            {
                await Options.Provider.GrantCustomExtension(grantContext);
            }
            return ReturnOutcome(validatingContext, grantContext, grantContext.Ticket, "unsupported_grant_type");
        }

        private static AuthenticationTicket ReturnOutcome(OAuthValidateTokenRequestContext validatingContext,
            Provider.BaseValidatingContext<OAuthAuthorizationServerOptions> grantContext, AuthenticationTicket ticket, string defaultError)
        {
            if (!validatingContext.IsValidated)
            {
                return null;
            }
            if (!grantContext.IsValidated)
            {
                if (grantContext.HasError)
                    validatingContext.SetError(grantContext.Error, grantContext.ErrorDescription, grantContext.ErrorUri);
                else
                    validatingContext.SetError(defaultError);
                return null;
            }
            if (ticket == null)
            {
                validatingContext.SetError(defaultError);
                return null;
            }
            return ticket;
        }

        /// <summary>The endpoint's own error answer: 400 with the error as JSON, whatever status the provider set (a 401 would be a cookie middleware's to challenge).</summary>
        private Task SendErrorAsJsonAsync(Provider.BaseValidatingContext<OAuthAuthorizationServerOptions> validatingContext)
        {
            string error = validatingContext.HasError ? validatingContext.Error : "invalid_request";
            var body = new Dictionary<string, string>(StringComparer.Ordinal) { ["error"] = error };
            if (!string.IsNullOrEmpty(validatingContext.ErrorDescription)) body["error_description"] = validatingContext.ErrorDescription;
            if (!string.IsNullOrEmpty(validatingContext.ErrorUri)) body["error_uri"] = validatingContext.ErrorUri;
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            Response.StatusCode = 400;
            Response.ContentType = "application/json;charset=UTF-8";
            Response.Headers.Set("Cache-Control", "no-cache");
            Response.Headers.Set("Pragma", "no-cache");
            Response.Headers.Set("Expires", "-1");
            Response.ContentLength = bytes.Length;
            return Response.WriteAsync(bytes, Request.CallCancelled);
        }

        /// <summary>Errors of an authorize request: redirected to a validated redirect uri, else answered with a 400 page.</summary>
        private async Task<bool> SendErrorRedirectAsync(OAuthValidateClientRedirectUriContext clientContext,
            Provider.BaseValidatingContext<OAuthAuthorizationServerOptions> validatingContext)
        {
            string error = validatingContext.HasError ? validatingContext.Error : "invalid_request";
            if (clientContext.IsValidated)
            {
                var parameters = new List<string> { "error=" + Uri.EscapeDataString(error) };
                if (!string.IsNullOrEmpty(validatingContext.ErrorDescription)) parameters.Add("error_description=" + Uri.EscapeDataString(validatingContext.ErrorDescription));
                if (!string.IsNullOrEmpty(validatingContext.ErrorUri)) parameters.Add("error_uri=" + Uri.EscapeDataString(validatingContext.ErrorUri));
                string location = clientContext.RedirectUri;
                Response.Redirect(location + (location.Contains("?") ? "&" : "?") + string.Join("&", parameters));
                return true;
            }

            if (Options.ApplicationCanDisplayErrors)
            {
                Context.Set("oauth.Error", error);
                Context.Set("oauth.ErrorDescription", validatingContext.ErrorDescription);
                Context.Set("oauth.ErrorUri", validatingContext.ErrorUri);
                return false;
            }

            var text = new StringBuilder();
            text.Append("error: ").Append(error).Append('\n');
            if (!string.IsNullOrEmpty(validatingContext.ErrorDescription)) text.Append("error_description: ").Append(validatingContext.ErrorDescription).Append('\n');
            if (!string.IsNullOrEmpty(validatingContext.ErrorUri)) text.Append("error_uri: ").Append(validatingContext.ErrorUri).Append('\n');
            byte[] bytes = Encoding.UTF8.GetBytes(text.ToString());
            Response.StatusCode = 400;
            Response.ContentType = "text/plain;charset=UTF-8";
            Response.Headers.Set("Cache-Control", "no-cache");
            Response.ContentLength = bytes.Length;
            await Response.WriteAsync(bytes, Request.CallCancelled);
            return true;
        }
    }

    public class OAuthBearerAuthenticationMiddleware : AuthenticationMiddleware<OAuthBearerAuthenticationOptions>
    {
        private readonly string _challenge;

        public OAuthBearerAuthenticationMiddleware(OwinMiddleware next, global::Owin.IAppBuilder app, OAuthBearerAuthenticationOptions options)
            : base(next, options)
        {
            if (!string.IsNullOrWhiteSpace(Options.Challenge))
                _challenge = Options.Challenge;
            else if (string.IsNullOrWhiteSpace(Options.Realm))
                _challenge = "Bearer";
            else
                _challenge = "Bearer realm=\"" + Options.Realm + "\"";

            if (Options.Provider == null) Options.Provider = new OAuthBearerAuthenticationProvider();
            if (Options.AccessTokenFormat == null)
                Options.AccessTokenFormat = new TicketDataFormat(global::Owin.AppBuilderDataProtectionExtensions.CreateDataProtector(app, "Microsoft.Owin.Security.OAuth", "Access_Token", "v1"));
            if (Options.AccessTokenProvider == null) Options.AccessTokenProvider = new AuthenticationTokenProvider();
        }

        protected override AuthenticationHandler<OAuthBearerAuthenticationOptions> CreateHandler()
        {
            return new OAuthBearerAuthenticationHandler(_challenge);
        }
    }

    internal class OAuthBearerAuthenticationHandler : AuthenticationHandler<OAuthBearerAuthenticationOptions>
    {
        private readonly string _challenge;

        public OAuthBearerAuthenticationHandler(string challenge)
        {
            _challenge = challenge;
        }

        /// <summary>
        /// Reads "Authorization: Bearer token" back through the access token provider (else the protected ticket
        /// format); an expired ticket or one the provider does not validate gives no identity.
        /// </summary>
        protected override async Task<AuthenticationTicket> AuthenticateCoreAsync()
        {
            string requestToken = null;
            string authorization = Request.Headers.Get("Authorization");
            if (!string.IsNullOrEmpty(authorization) && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                requestToken = authorization.Substring("Bearer ".Length).Trim();
            }

            var requestTokenContext = new OAuthRequestTokenContext(Context, requestToken);
            await Options.Provider.RequestToken(requestTokenContext);
            if (string.IsNullOrEmpty(requestTokenContext.Token))
            {
                return null;
            }

            var tokenReceiveContext = new AuthenticationTokenReceiveContext(Context, Options.AccessTokenFormat, requestTokenContext.Token);
            await Options.AccessTokenProvider.ReceiveAsync(tokenReceiveContext);
            if (tokenReceiveContext.Ticket == null)
            {
                tokenReceiveContext.DeserializeTicket(tokenReceiveContext.Token);
            }

            AuthenticationTicket ticket = tokenReceiveContext.Ticket;
            if (ticket == null)
            {
                return null;
            }

            DateTimeOffset currentUtc = DateTimeOffset.UtcNow;
            if (ticket.Properties.ExpiresUtc.HasValue && ticket.Properties.ExpiresUtc.Value < currentUtc)
            {
                return null;
            }

            var context = new OAuthValidateIdentityContext(Context, Options, ticket);
            if (ticket.Identity != null && ticket.Identity.IsAuthenticated)
            {
                context.Validated();
            }
            await Options.Provider.ValidateIdentity(context);
            if (!context.IsValidated)
            {
                return null;
            }
            return context.Ticket;
        }

        protected override Task ApplyResponseChallengeAsync()
        {
            if (Response.StatusCode != 401)
            {
                return Task.FromResult<object>(null);
            }
            AuthenticationResponseChallenge challenge = LookupChallenge(Options.AuthenticationType, Options.AuthenticationMode);
            if (challenge == null)
            {
                return Task.FromResult<object>(null);
            }
            return Options.Provider.ApplyChallenge(new OAuthChallengeContext(Context, _challenge));
        }
    }
}

namespace Owin
{
    public static class OAuthAuthorizationServerExtensions
    {
        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            app.Use(typeof(OAuthAuthorizationServerMiddleware), app, options);
            return app;
        }
    }

    public static class OAuthBearerAuthenticationExtensions
    {
        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            app.Use(typeof(OAuthBearerAuthenticationMiddleware), app, options);
            app.UseStageMarker(PipelineStage.Authenticate);
            return app;
        }
    }
}
