// Stand-in for the Owin / Microsoft.Owin (Katana) packages, which no registry serves:
// Microsoft.Owin.Security.OAuth options, providers, requests and contexts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.Provider;

namespace Microsoft.Owin.Security.OAuth
{
    public static class OAuthDefaults
    {
        public const string AuthenticationType = "Bearer";
    }

    public class OAuthAuthorizationServerOptions : AuthenticationOptions
    {
        public OAuthAuthorizationServerOptions()
            : base(OAuthDefaults.AuthenticationType)
        {
            AuthorizationCodeExpireTimeSpan = TimeSpan.FromMinutes(5);
            AccessTokenExpireTimeSpan = TimeSpan.FromMinutes(20);
            Provider = new OAuthAuthorizationServerProvider();
        }

        public PathString AuthorizeEndpointPath { get; set; }
        public PathString TokenEndpointPath { get; set; }
        public IOAuthAuthorizationServerProvider Provider { get; set; }
        public ISecureDataFormat<AuthenticationTicket> AuthorizationCodeFormat { get; set; }
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
        public ISecureDataFormat<AuthenticationTicket> RefreshTokenFormat { get; set; }
        public TimeSpan AuthorizationCodeExpireTimeSpan { get; set; }
        public TimeSpan AccessTokenExpireTimeSpan { get; set; }
        public IAuthenticationTokenProvider AuthorizationCodeProvider { get; set; }
        public IAuthenticationTokenProvider AccessTokenProvider { get; set; }
        public IAuthenticationTokenProvider RefreshTokenProvider { get; set; }
        public bool ApplicationCanDisplayErrors { get; set; }
        public bool AllowInsecureHttp { get; set; }
    }

    public class OAuthBearerAuthenticationOptions : AuthenticationOptions
    {
        public OAuthBearerAuthenticationOptions()
            : base(OAuthDefaults.AuthenticationType)
        {
        }

        public string Challenge { get; set; }
        public IOAuthBearerAuthenticationProvider Provider { get; set; }
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
        public IAuthenticationTokenProvider AccessTokenProvider { get; set; }
        public string Realm { get; set; }
    }

    public interface IOAuthAuthorizationServerProvider
    {
        Task MatchEndpoint(OAuthMatchEndpointContext context);
        Task ValidateClientRedirectUri(OAuthValidateClientRedirectUriContext context);
        Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context);
        Task ValidateAuthorizeRequest(OAuthValidateAuthorizeRequestContext context);
        Task ValidateTokenRequest(OAuthValidateTokenRequestContext context);
        Task GrantAuthorizationCode(OAuthGrantAuthorizationCodeContext context);
        Task GrantRefreshToken(OAuthGrantRefreshTokenContext context);
        Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context);
        Task GrantClientCredentials(OAuthGrantClientCredentialsContext context);
        Task GrantCustomExtension(OAuthGrantCustomExtensionContext context);
        Task AuthorizeEndpoint(OAuthAuthorizeEndpointContext context);
        Task TokenEndpoint(OAuthTokenEndpointContext context);
        Task TokenEndpointResponse(OAuthTokenEndpointResponseContext context);
    }

    /// <summary>
    /// Every step calls its On... delegate. Unset, redirect URIs, clients, resource owner and client credentials
    /// and custom grants stay unvalidated (refused); authorize and token requests, and code and refresh-token grants
    /// that carry an identity, are validated.
    /// </summary>
    public class OAuthAuthorizationServerProvider : IOAuthAuthorizationServerProvider
    {
        public OAuthAuthorizationServerProvider()
        {
            OnMatchEndpoint = context => Task.FromResult<object>(null);
            OnValidateClientRedirectUri = context => Task.FromResult<object>(null);
            OnValidateClientAuthentication = context => Task.FromResult<object>(null);
            OnValidateAuthorizeRequest = context => { context.Validated(); return Task.FromResult<object>(null); };
            OnValidateTokenRequest = context => { context.Validated(); return Task.FromResult<object>(null); };
            OnGrantAuthorizationCode = ValidateTicket;
            OnGrantRefreshToken = ValidateTicket;
            OnGrantResourceOwnerCredentials = context => Task.FromResult<object>(null);
            OnGrantClientCredentials = context => Task.FromResult<object>(null);
            OnGrantCustomExtension = context => Task.FromResult<object>(null);
            OnAuthorizeEndpoint = context => Task.FromResult<object>(null);
            OnTokenEndpoint = context => Task.FromResult<object>(null);
            OnTokenEndpointResponse = context => Task.FromResult<object>(null);
        }

        private static Task ValidateTicket<T>(T context) where T : BaseValidatingTicketContext<OAuthAuthorizationServerOptions>
        {
            if (context.Ticket != null && context.Ticket.Identity != null && context.Ticket.Identity.IsAuthenticated)
            {
                context.Validated();
            }
            return Task.FromResult<object>(null);
        }

        public Func<OAuthMatchEndpointContext, Task> OnMatchEndpoint { get; set; }
        public Func<OAuthValidateClientRedirectUriContext, Task> OnValidateClientRedirectUri { get; set; }
        public Func<OAuthValidateClientAuthenticationContext, Task> OnValidateClientAuthentication { get; set; }
        public Func<OAuthValidateAuthorizeRequestContext, Task> OnValidateAuthorizeRequest { get; set; }
        public Func<OAuthValidateTokenRequestContext, Task> OnValidateTokenRequest { get; set; }
        public Func<OAuthGrantAuthorizationCodeContext, Task> OnGrantAuthorizationCode { get; set; }
        public Func<OAuthGrantRefreshTokenContext, Task> OnGrantRefreshToken { get; set; }
        public Func<OAuthGrantResourceOwnerCredentialsContext, Task> OnGrantResourceOwnerCredentials { get; set; }
        public Func<OAuthGrantClientCredentialsContext, Task> OnGrantClientCredentials { get; set; }
        public Func<OAuthGrantCustomExtensionContext, Task> OnGrantCustomExtension { get; set; }
        public Func<OAuthAuthorizeEndpointContext, Task> OnAuthorizeEndpoint { get; set; }
        public Func<OAuthTokenEndpointContext, Task> OnTokenEndpoint { get; set; }
        public Func<OAuthTokenEndpointResponseContext, Task> OnTokenEndpointResponse { get; set; }

        public virtual Task MatchEndpoint(OAuthMatchEndpointContext context) { return OnMatchEndpoint(context); }
        public virtual Task ValidateClientRedirectUri(OAuthValidateClientRedirectUriContext context) { return OnValidateClientRedirectUri(context); }
        public virtual Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context) { return OnValidateClientAuthentication(context); }
        public virtual Task ValidateAuthorizeRequest(OAuthValidateAuthorizeRequestContext context) { return OnValidateAuthorizeRequest(context); }
        public virtual Task ValidateTokenRequest(OAuthValidateTokenRequestContext context) { return OnValidateTokenRequest(context); }
        public virtual Task GrantAuthorizationCode(OAuthGrantAuthorizationCodeContext context) { return OnGrantAuthorizationCode(context); }
        public virtual Task GrantRefreshToken(OAuthGrantRefreshTokenContext context) { return OnGrantRefreshToken(context); }
        public virtual Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context) { return OnGrantResourceOwnerCredentials(context); }
        public virtual Task GrantClientCredentials(OAuthGrantClientCredentialsContext context) { return OnGrantClientCredentials(context); }
        public virtual Task GrantCustomExtension(OAuthGrantCustomExtensionContext context) { return OnGrantCustomExtension(context); }
        public virtual Task AuthorizeEndpoint(OAuthAuthorizeEndpointContext context) { return OnAuthorizeEndpoint(context); }
        public virtual Task TokenEndpoint(OAuthTokenEndpointContext context) { return OnTokenEndpoint(context); }
        public virtual Task TokenEndpointResponse(OAuthTokenEndpointResponseContext context) { return OnTokenEndpointResponse(context); }
    }

    public interface IOAuthBearerAuthenticationProvider
    {
        Task RequestToken(OAuthRequestTokenContext context);
        Task ValidateIdentity(OAuthValidateIdentityContext context);
        Task ApplyChallenge(OAuthChallengeContext context);
    }

    public class OAuthBearerAuthenticationProvider : IOAuthBearerAuthenticationProvider
    {
        public OAuthBearerAuthenticationProvider()
        {
            OnRequestToken = context => Task.FromResult<object>(null);
            OnValidateIdentity = context => Task.FromResult<object>(null);
            OnApplyChallenge = context =>
            {
                context.OwinContext.Response.Headers.AppendValues("WWW-Authenticate", context.Challenge);
                return Task.FromResult<object>(null);
            };
        }

        public Func<OAuthRequestTokenContext, Task> OnRequestToken { get; set; }
        public Func<OAuthValidateIdentityContext, Task> OnValidateIdentity { get; set; }
        public Func<OAuthChallengeContext, Task> OnApplyChallenge { get; set; }

        public virtual Task RequestToken(OAuthRequestTokenContext context) { return OnRequestToken(context); }
        public virtual Task ValidateIdentity(OAuthValidateIdentityContext context) { return OnValidateIdentity(context); }
        public virtual Task ApplyChallenge(OAuthChallengeContext context) { return OnApplyChallenge(context); }
    }

    public class OAuthRequestTokenContext : BaseContext
    {
        public OAuthRequestTokenContext(IOwinContext context, string token)
            : base(context)
        {
            Token = token;
        }

        public string Token { get; set; }
    }

    public class OAuthValidateIdentityContext : BaseValidatingTicketContext<OAuthBearerAuthenticationOptions>
    {
        public OAuthValidateIdentityContext(IOwinContext context, OAuthBearerAuthenticationOptions options, AuthenticationTicket ticket)
            : base(context, options, ticket)
        {
        }
    }

    public class OAuthChallengeContext : BaseContext
    {
        public OAuthChallengeContext(IOwinContext context, string challenge)
            : base(context)
        {
            Challenge = challenge;
        }

        public string Challenge { get; protected set; }
    }

    public class OAuthMatchEndpointContext : EndpointContext<OAuthAuthorizationServerOptions>
    {
        public OAuthMatchEndpointContext(IOwinContext context, OAuthAuthorizationServerOptions options)
            : base(context, options)
        {
        }

        public bool IsAuthorizeEndpoint { get; private set; }
        public bool IsTokenEndpoint { get; private set; }

        public void MatchesAuthorizeEndpoint() { IsAuthorizeEndpoint = true; IsTokenEndpoint = false; }
        public void MatchesTokenEndpoint() { IsAuthorizeEndpoint = false; IsTokenEndpoint = true; }
        public void MatchesNothing() { IsAuthorizeEndpoint = false; IsTokenEndpoint = false; }
    }

    public abstract class BaseValidatingClientContext : BaseValidatingContext<OAuthAuthorizationServerOptions>
    {
        protected BaseValidatingClientContext(IOwinContext context, OAuthAuthorizationServerOptions options, string clientId)
            : base(context, options)
        {
            ClientId = clientId;
        }

        public string ClientId { get; protected set; }
    }

    public class OAuthValidateClientRedirectUriContext : BaseValidatingClientContext
    {
        public OAuthValidateClientRedirectUriContext(IOwinContext context, OAuthAuthorizationServerOptions options, string clientId, string redirectUri)
            : base(context, options, clientId)
        {
            RedirectUri = redirectUri;
        }

        public string RedirectUri { get; private set; }

        public override bool Validated()
        {
            if (string.IsNullOrEmpty(RedirectUri))
            {
                // Don't allow default validation when redirect_uri not provided with request
                return false;
            }
            return base.Validated();
        }

        /// <summary>Validates with the given redirect uri, which must match the requested one if a uri was requested.</summary>
        public bool Validated(string redirectUri)
        {
            if (redirectUri == null) throw new ArgumentNullException(nameof(redirectUri));
            if (!string.IsNullOrEmpty(RedirectUri) && !string.Equals(RedirectUri, redirectUri, StringComparison.Ordinal))
            {
                return false;
            }
            RedirectUri = redirectUri;
            return Validated();
        }
    }

    public class OAuthValidateClientAuthenticationContext : BaseValidatingClientContext
    {
        public OAuthValidateClientAuthenticationContext(IOwinContext context, OAuthAuthorizationServerOptions options, IReadableStringCollection parameters)
            : base(context, options, null)
        {
            Parameters = parameters;
        }

        public IReadableStringCollection Parameters { get; private set; }

        public bool Validated(string clientId)
        {
            ClientId = clientId;
            return Validated();
        }

        public bool TryGetBasicCredentials(out string clientId, out string clientSecret)
        {
            string authorization = Request.Headers.Get("Authorization");
            if (!string.IsNullOrWhiteSpace(authorization) && authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    string text = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring("Basic ".Length).Trim()));
                    int delimiter = text.IndexOf(':');
                    if (delimiter >= 0)
                    {
                        clientId = text.Substring(0, delimiter);
                        clientSecret = text.Substring(delimiter + 1);
                        ClientId = clientId;
                        return true;
                    }
                }
                catch (FormatException)
                {
                }
            }
            clientId = null;
            clientSecret = null;
            return false;
        }

        public bool TryGetFormCredentials(out string clientId, out string clientSecret)
        {
            clientId = Parameters.Get("client_id");
            if (!string.IsNullOrEmpty(clientId))
            {
                clientSecret = Parameters.Get("client_secret");
                ClientId = clientId;
                return true;
            }
            clientId = null;
            clientSecret = null;
            return false;
        }
    }

    public class AuthorizeEndpointRequest
    {
        public AuthorizeEndpointRequest(IReadableStringCollection parameters)
        {
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));
            ResponseType = parameters.Get("response_type");
            ClientId = parameters.Get("client_id");
            RedirectUri = parameters.Get("redirect_uri");
            State = parameters.Get("state");
            ResponseMode = parameters.Get("response_mode");
            Scope = SplitScope(parameters.Get("scope"));
        }

        public string ResponseType { get; set; }
        public string ResponseMode { get; set; }
        public string ClientId { get; set; }
        public string RedirectUri { get; set; }
        public IList<string> Scope { get; private set; }
        public string State { get; set; }

        public bool IsAuthorizationCodeGrantType { get { return ContainsType("code"); } }
        public bool IsImplicitGrantType { get { return ContainsType("token"); } }

        private bool ContainsType(string type)
        {
            return ResponseType != null && ResponseType.Split(' ').Contains(type, StringComparer.Ordinal);
        }

        internal static IList<string> SplitScope(string scope)
        {
            return string.IsNullOrEmpty(scope) ? new List<string>() : scope.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }

    public class TokenEndpointRequestClientCredentials { public IList<string> Scope { get; set; } }
    public class TokenEndpointRequestResourceOwnerPasswordCredentials { public string UserName { get; set; } public string Password { get; set; } public IList<string> Scope { get; set; } }
    public class TokenEndpointRequestAuthorizationCode { public string Code { get; set; } public string RedirectUri { get; set; } }
    public class TokenEndpointRequestRefreshToken { public string RefreshToken { get; set; } public IList<string> Scope { get; set; } }
    public class TokenEndpointRequestCustomExtension { public IReadableStringCollection Parameters { get; set; } }

    public class TokenEndpointRequest
    {
        public TokenEndpointRequest(IReadableStringCollection parameters)
        {
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));
            Parameters = parameters;
            GrantType = parameters.Get("grant_type");
            ClientId = parameters.Get("client_id");
            switch (GrantType)
            {
                case "authorization_code":
                    AuthorizationCodeGrant = new TokenEndpointRequestAuthorizationCode { Code = parameters.Get("code"), RedirectUri = parameters.Get("redirect_uri") };
                    break;
                case "client_credentials":
                    ClientCredentialsGrant = new TokenEndpointRequestClientCredentials { Scope = AuthorizeEndpointRequest.SplitScope(parameters.Get("scope")) };
                    break;
                case "refresh_token":
                    RefreshTokenGrant = new TokenEndpointRequestRefreshToken { RefreshToken = parameters.Get("refresh_token"), Scope = AuthorizeEndpointRequest.SplitScope(parameters.Get("scope")) };
                    break;
                case "password":
                    ResourceOwnerPasswordCredentialsGrant = new TokenEndpointRequestResourceOwnerPasswordCredentials
                    {
                        UserName = parameters.Get("username"),
                        Password = parameters.Get("password"),
                        Scope = AuthorizeEndpointRequest.SplitScope(parameters.Get("scope"))
                    };
                    break;
                default:
                    if (!string.IsNullOrEmpty(GrantType))
                    {
                        CustomExtensionGrant = new TokenEndpointRequestCustomExtension { Parameters = parameters };
                    }
                    break;
            }
        }

        public IReadableStringCollection Parameters { get; private set; }
        public string GrantType { get; private set; }
        public string ClientId { get; private set; }
        public TokenEndpointRequestAuthorizationCode AuthorizationCodeGrant { get; private set; }
        public TokenEndpointRequestClientCredentials ClientCredentialsGrant { get; private set; }
        public TokenEndpointRequestRefreshToken RefreshTokenGrant { get; private set; }
        public TokenEndpointRequestResourceOwnerPasswordCredentials ResourceOwnerPasswordCredentialsGrant { get; private set; }
        public TokenEndpointRequestCustomExtension CustomExtensionGrant { get; private set; }
        public bool IsAuthorizationCodeGrantType { get { return AuthorizationCodeGrant != null; } }
        public bool IsClientCredentialsGrantType { get { return ClientCredentialsGrant != null; } }
        public bool IsRefreshTokenGrantType { get { return RefreshTokenGrant != null; } }
        public bool IsResourceOwnerPasswordCredentialsGrantType { get { return ResourceOwnerPasswordCredentialsGrant != null; } }
        public bool IsCustomExtensionGrantType { get { return CustomExtensionGrant != null; } }
    }

    public class OAuthValidateAuthorizeRequestContext : BaseValidatingContext<OAuthAuthorizationServerOptions>
    {
        public OAuthValidateAuthorizeRequestContext(IOwinContext context, OAuthAuthorizationServerOptions options,
            AuthorizeEndpointRequest authorizeRequest, OAuthValidateClientRedirectUriContext clientContext)
            : base(context, options)
        {
            AuthorizeRequest = authorizeRequest;
            ClientContext = clientContext;
        }

        public AuthorizeEndpointRequest AuthorizeRequest { get; private set; }
        public OAuthValidateClientRedirectUriContext ClientContext { get; private set; }
    }

    public class OAuthAuthorizeEndpointContext : EndpointContext<OAuthAuthorizationServerOptions>
    {
        public OAuthAuthorizeEndpointContext(IOwinContext context, OAuthAuthorizationServerOptions options, AuthorizeEndpointRequest authorizeRequest)
            : base(context, options)
        {
            AuthorizeRequest = authorizeRequest;
        }

        public AuthorizeEndpointRequest AuthorizeRequest { get; private set; }
    }

    public class OAuthValidateTokenRequestContext : BaseValidatingContext<OAuthAuthorizationServerOptions>
    {
        public OAuthValidateTokenRequestContext(IOwinContext context, OAuthAuthorizationServerOptions options,
            TokenEndpointRequest tokenRequest, BaseValidatingClientContext clientContext)
            : base(context, options)
        {
            TokenRequest = tokenRequest;
            ClientContext = clientContext;
        }

        public TokenEndpointRequest TokenRequest { get; private set; }
        public BaseValidatingClientContext ClientContext { get; private set; }
    }

    public class OAuthGrantAuthorizationCodeContext : BaseValidatingTicketContext<OAuthAuthorizationServerOptions>
    {
        public OAuthGrantAuthorizationCodeContext(IOwinContext context, OAuthAuthorizationServerOptions options, AuthenticationTicket ticket)
            : base(context, options, ticket)
        {
        }
    }

    public class OAuthGrantRefreshTokenContext : BaseValidatingTicketContext<OAuthAuthorizationServerOptions>
    {
        public OAuthGrantRefreshTokenContext(IOwinContext context, OAuthAuthorizationServerOptions options, AuthenticationTicket ticket, string clientId)
            : base(context, options, ticket)
        {
            ClientId = clientId;
        }

        public string ClientId { get; private set; }
    }

    public class OAuthGrantResourceOwnerCredentialsContext : BaseValidatingTicketContext<OAuthAuthorizationServerOptions>
    {
        public OAuthGrantResourceOwnerCredentialsContext(IOwinContext context, OAuthAuthorizationServerOptions options,
            string clientId, string userName, string password, IList<string> scope)
            : base(context, options, null)
        {
            ClientId = clientId;
            UserName = userName;
            Password = password;
            Scope = scope;
        }

        public string ClientId { get; private set; }
        public string UserName { get; private set; }
        public string Password { get; private set; }
        public IList<string> Scope { get; private set; }
    }

    public class OAuthGrantClientCredentialsContext : BaseValidatingTicketContext<OAuthAuthorizationServerOptions>
    {
        public OAuthGrantClientCredentialsContext(IOwinContext context, OAuthAuthorizationServerOptions options, string clientId, IList<string> scope)
            : base(context, options, null)
        {
            ClientId = clientId;
            Scope = scope;
        }

        public string ClientId { get; private set; }
        public IList<string> Scope { get; private set; }
    }

    public class OAuthGrantCustomExtensionContext : BaseValidatingTicketContext<OAuthAuthorizationServerOptions>
    {
        public OAuthGrantCustomExtensionContext(IOwinContext context, OAuthAuthorizationServerOptions options,
            string clientId, string grantType, IReadableStringCollection parameters)
            : base(context, options, null)
        {
            ClientId = clientId;
            GrantType = grantType;
            Parameters = parameters;
        }

        public string ClientId { get; private set; }
        public string GrantType { get; private set; }
        public IReadableStringCollection Parameters { get; private set; }
    }

    public class OAuthTokenEndpointContext : EndpointContext<OAuthAuthorizationServerOptions>
    {
        public OAuthTokenEndpointContext(IOwinContext context, OAuthAuthorizationServerOptions options, AuthenticationTicket ticket, TokenEndpointRequest tokenEndpointRequest)
            : base(context, options)
        {
            if (ticket == null) throw new ArgumentNullException(nameof(ticket));
            Identity = ticket.Identity;
            Properties = ticket.Properties;
            TokenEndpointRequest = tokenEndpointRequest;
            AdditionalResponseParameters = new Dictionary<string, object>(StringComparer.Ordinal);
            TokenIssued = Identity != null;
        }

        public ClaimsIdentity Identity { get; private set; }
        public AuthenticationProperties Properties { get; private set; }
        public TokenEndpointRequest TokenEndpointRequest { get; set; }
        public bool TokenIssued { get; private set; }
        public IDictionary<string, object> AdditionalResponseParameters { get; private set; }

        public void Issue(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties;
            TokenIssued = true;
        }
    }

    public class OAuthTokenEndpointResponseContext : EndpointContext<OAuthAuthorizationServerOptions>
    {
        public OAuthTokenEndpointResponseContext(IOwinContext context, OAuthAuthorizationServerOptions options, AuthenticationTicket ticket,
            TokenEndpointRequest tokenEndpointRequest, string accessToken, IDictionary<string, object> additionalResponseParameters)
            : base(context, options)
        {
            Identity = ticket.Identity;
            Properties = ticket.Properties;
            TokenEndpointRequest = tokenEndpointRequest;
            AccessToken = accessToken;
            AdditionalResponseParameters = additionalResponseParameters;
        }

        public ClaimsIdentity Identity { get; private set; }
        public AuthenticationProperties Properties { get; private set; }
        public TokenEndpointRequest TokenEndpointRequest { get; private set; }
        public string AccessToken { get; private set; }
        public IDictionary<string, object> AdditionalResponseParameters { get; private set; }
    }
}
