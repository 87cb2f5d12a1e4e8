/*
 * Authenticates incoming WCF HTTP requests and issues OAuth tokens. A POST whose URL ends in
 * /oauth/token is answered directly: the client is checked from a Basic-style auth header, one of
 * four grant types builds an IdentityTicket, and the ticket is registered as a one-hour bearer
 * token, sometimes with a stored refresh token. Any other request has its bearer token resolved
 * back to a ticket through the same ticket repository, and a principal built from it becomes the
 * security context. Requests without a token get an anonymous principal. OAuth and other failures
 * are turned into JSON or plain-text replies with status 401, 400 or 500 by SendResponse.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Security.Principal;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Security;
using QuasaRo.Common;
using QuasaRo.Common.Lib.Logging;
using QuasaRo.Common.Lib.Wcf;
using QuasaRo.Common.Security;
using QuasaRo.Common.Security.OAuth;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Security.OAuth;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Host.Wcf;
using QuasaRo.Core.Lib.Security.Principal;
using Newtonsoft.Json;
using StructureMap;

namespace QuasaRo.Core.Host.OAuth
{
    public class OAuthAuthenticationInterceptor : RequestInterceptorBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(OAuthAuthenticationInterceptor));

        /// <summary>
        /// Used both to recognise incoming "Bearer &lt;token&gt;" headers and as the TokenType
        /// reported in every issued AccessToken.
        /// </summary>
        private const string AuthorizationTokenType = "Bearer";

        private readonly ITicketRepository _ticketRepository;
        private readonly IOAuthRefreshTokenRepository _oAuthRefreshTokenRepository;
        private readonly IOAuthAuthorizationTokenRepository _oAuthAuthorizationTokenRepository;
        private readonly IClientIdentityService _clientIdentityService;
        /// <summary>
        /// Lifetime of refresh tokens that carry a serialized ticket; refresh tokens for tickets
        /// with ShouldPopulateRoles set are stored with no expiry.
        /// </summary>
        private static readonly TimeSpan ExpirationTimeForCachedUserRoles = TimeSpan.FromHours(24);

        public OAuthAuthenticationInterceptor()
            : base(false)
        {
            // Dependencies come from the static StructureMap ObjectFactory, so the container must
            // be configured before the interceptor is constructed.
            _ticketRepository = ObjectFactory.GetInstance<ITicketRepository>();
            _oAuthRefreshTokenRepository = ObjectFactory.GetInstance<IOAuthRefreshTokenRepository>();
            _oAuthAuthorizationTokenRepository = ObjectFactory.GetInstance<IOAuthAuthorizationTokenRepository>();
            // The instance is resolved under the QuasaRo.Common.Services interface and cast to the
            // imported one; if it does not implement both, construction fails with
            // InvalidCastException.
            _clientIdentityService = (IClientIdentityService)ObjectFactory.GetInstance<QuasaRo.Common.Services.IClientIdentityService>();
        }

        /// <summary>
        /// The inner try only covers the token endpoint, whose client failures become 401. The
        /// outer handlers cover bearer-token resolution: an unknown token yields 401, other OAuth
        /// errors 400 and anything else 500.
        /// </summary>
        public override void ProcessRequest(ref RequestContext requestContext)
        {
            try
            {
                try
                {
                    // Token endpoint requests are answered here, and the return keeps them from
                    // getting a security context.
                    if (IsPostAndMatchesEndOfUrl(requestContext.RequestMessage, "/oauth/token"))
                    {
                        ProcessOAuthTokenRequest(ref requestContext);
                        return;
                    }
                }
                catch (OAuthInvalidClientException oauthEx)
                {
                    Log.Error("Invalid access token: " + oauthEx.Message, oauthEx);
                    SendResponse(ref requestContext, oauthEx, HttpStatusCode.Unauthorized);
                    return;
                }

                // Returns null when no bearer token is present, and throws
                // OAuthInvalidClientException when a token is present but no ticket is found for
                // it.
                IdentityTicket identityTicket = ExtractIdentityTicket(requestContext.RequestMessage);
                if (identityTicket != null)
                {
                    Log.DebugVerbose("IdentityTicket found " + identityTicket);

                    // Such tickets carry no fixed roles, so roles are read from the role provider
                    // on every request; when the Roles feature is disabled the principal gets null
                    // roles. Other tickets keep the roles stored in them, such as the CSV roles of
                    // a client_credentials impersonation.
                    if (identityTicket.ShouldPopulateRoles)
                    {
                        identityTicket.Roles = null;
                        if (Roles.Enabled)
                        {
                            identityTicket.Roles = Roles.GetRolesForUser(identityTicket.Username);
                        }
                    }

                    // ImpersonatingClient is copied to the principal so downstream code can tell
                    // that a client is acting under another username.
                    var principal = new IvPrincipal(new IvIdentity(identityTicket.Username), identityTicket.Roles) { ImpersonatingClient = identityTicket.ImpersonatingClient };
                    InitializeSecurityContext(requestContext.RequestMessage, principal);

                    Log.DebugVerbose("SecurityContext initialized");
                }
                else
                {
                    // anonymous
                    InitializeSecurityContext(requestContext.RequestMessage, new GenericPrincipal(new GenericIdentity(""), null));
                    Log.DebugVerbose("Anonymous SecurityContext initialized");
                }
            }
            catch (OAuthInvalidClientException oauthEx)
            {
                Log.Error("Invalid access token2: " + oauthEx.Message, oauthEx);
                SendResponse(ref requestContext, oauthEx, HttpStatusCode.Unauthorized);
            }
            catch (OAuthException oauthEx)
            {
                Log.Error("Exception processing oauth. " + oauthEx.Message, oauthEx);
                SendResponse(ref requestContext, oauthEx, HttpStatusCode.BadRequest);
            }
            catch (Exception ex)
            {
                Log.Error("Exception processing request. " + ex.Message, ex);
                // The exception message string goes to SendResponse unchanged, so it becomes the
                // raw body.
                SendResponse(ref requestContext, ex.Message, HttpStatusCode.InternalServerError);
            }
        }

        internal IdentityTicket ExtractIdentityTicket(Message requestMessage)
        {
            var httpRequestProperty = (HttpRequestMessageProperty)requestMessage.Properties[HttpRequestMessageProperty.Name];
            string ivAuthHeaderValue = httpRequestProperty.Headers["IVAuthorization"];
            string basicAuthHeaderValue = httpRequestProperty.Headers[HttpRequestHeader.Authorization];

            if (Log.IsDebugVerboseEnabled)
            {
                Log.DebugVerbose("IVAuthorization: " + Truncate(ivAuthHeaderValue, 100));
                Log.DebugVerbose(HttpRequestHeader.Authorization + ": " + Truncate(basicAuthHeaderValue, 100));
            }

            // The IVAuthorization header wins only if it holds a bearer token. A non-bearer value
            // there, such as Basic credentials, falls through to the standard Authorization
            // header.
            string token = ParseBearerTokenFromAuthHeaderValue(ivAuthHeaderValue) ?? ParseBearerTokenFromAuthHeaderValue(basicAuthHeaderValue);
            if (token == null) return null;

            // Tries the lookup up to five times, sleeping after each miss. With a poll interval of
            // 200 this means 5 lookups and about 1000 of sleep before giving up, because the sleep
            // also runs after the fifth miss. A ticket that only becomes readable shortly after
            // the token is presented is still accepted.
            int pollInterval = CoreConfigurationSection.Instance.LoadBalancingQueuePollInterval;
            int tries = 5;
            IdentityTicket identityTicket;
            while (true)
            {
                identityTicket = GetIdentityTicket(token);
                if (identityTicket != null) break;

                Thread.Sleep(pollInterval);
                if (--tries <= 0) break;
            }

            if (identityTicket == null)
            {
                Log.Debug("Found a Bearer token but ticket was not present");
                throw new OAuthInvalidClientException("AccessToken was invalid, please request a new");
            }

            return identityTicket;
        }

        /// <summary>
        /// The match is case-sensitive and needs at least one character after "Bearer ". For
        /// example, "Bearer abc" (length 10 &gt; 7) gives "abc", while "Bearer " and "bearer abc"
        /// give null. The rest of the value is returned as is, spaces included.
        /// </summary>
        internal static string ParseBearerTokenFromAuthHeaderValue(string authorization)
        {
            if (String.IsNullOrEmpty(authorization)) return null;

            int authTokenTypeLength = AuthorizationTokenType.Length + 1; // Add 1 for space ' '
            if (!authorization.StartsWith(AuthorizationTokenType + " ") || authorization.Length <= authTokenTypeLength) return null;
            return authorization.Substring(authTokenTypeLength);
        }

        private void ProcessOAuthTokenRequest(ref RequestContext requestContext)
        {
            Message requestMessage = requestContext.RequestMessage;

            var httpRequestProperty = (HttpRequestMessageProperty)requestMessage.Properties[HttpRequestMessageProperty.Name];
            var contentType = httpRequestProperty.Headers[HttpRequestHeader.ContentType];
            // The prefix match ignores case, so a value such as
            // "application/x-www-form-urlencoded; charset=utf-8" is accepted.
            if (string.IsNullOrEmpty(contentType) || !contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.InvariantCultureIgnoreCase))
            {
                Log.Debug(string.Format("Not supporting content type {0}, expected application/x-www-form-urlencoded.", contentType));
                throw new OAuthInvalidRequestException("Expected content type 'application/x-www-form-urlencoded'.");
            }

            string body = MessageUtil.ReadBody(requestMessage);
            if (string.IsNullOrEmpty(body))
            {
                throw new OAuthInvalidRequestException("Missing content.");
            }

            // ParseQueryString URL-decodes the form body. A key that is repeated comes back as a
            // comma-joined value.
            NameValueCollection parameters = HttpUtility.ParseQueryString(body);

            var grantType = parameters["grant_type"];
            if (string.IsNullOrEmpty(grantType))
            {
                throw new OAuthInvalidRequestException("grant_type not specified.");
            }

            AccessToken accessToken;
            // Lower-casing makes grant_type matching case-insensitive; for example, "Password"
            // selects the password grant.
            switch (grantType.ToLower())
            {
                case "password":
                    accessToken = ProcessPasswordGrantRequest(httpRequestProperty, parameters);
                    break;
                case "client_credentials":
                    accessToken = ProcessClientCredentialsGrantRequest(httpRequestProperty, parameters);
                    break;
                case "refresh_token":
                    accessToken = ProcessRefreshTokenGrantRequest(httpRequestProperty, parameters);
                    break;
                case "authorization_code":
                    accessToken = ProcessAuthorizationCodeGrantRequest(httpRequestProperty, parameters);
                    break;
                default:
                    Log.Debug(string.Format("Unsupported grant_type: '{0}'.", grantType));
                    throw new OAuthUnsupportedGrantTypeException("Unsupported grant_type.");
            }

            // Success replies with status 200 and the serialized AccessToken. Null fields such as
            // RefreshToken are left out, which is the case for client_credentials.
            SendResponse(ref requestContext, accessToken);
        }

        private AccessToken ProcessAuthorizationCodeGrantRequest(HttpRequestMessageProperty request, NameValueCollection parameters)
        {
            // The client is authenticated before the code is examined. The code must exist, must
            // not have expired (compared with local time), must belong to this client (ordinal
            // comparison) and must have exactly the same redirect_uri. A failed check leaves the
            // code stored.
            DbClientIdentity clientIdentity = ValidateClientCredentials(request);

            string code = parameters["code"];
            string redirectUri = parameters["redirect_uri"];

            DbOAuthAuthorizationToken authorizationToken = _oAuthAuthorizationTokenRepository.GetById(code);
            if (authorizationToken == null)
            {
                throw new OAuthInvalidGrantException("The supplied code is incorrect or has expired");
            }

            if (authorizationToken.Expires < DateTime.Now)
            {
                throw new OAuthInvalidGrantException("The supplied code has expired");
            }

            if (authorizationToken.ClientId != clientIdentity.Id)
            {
                throw new OAuthInvalidGrantException("The supplied code does not belong to the authenticated client");
            }

            if (authorizationToken.RedirectUrl != redirectUri)
            {
                throw new OAuthInvalidGrantException("The supplied redirect_uri does not match the registered code");
            }

            // A code is redeemed once.
            _oAuthAuthorizationTokenRepository.Delete(authorizationToken.Id);

            // The ticket saved with the code is restored as is. Its ShouldPopulateRoles flag
            // decides whether the refresh token stores the ticket with a 24-hour expiry.
            var identityTicket = IdentityTicket.Parse(authorizationToken.Data);
            AccessToken accessToken = GenerateAccessToken(identityTicket);
            accessToken.RefreshToken = CreateRefreshToken(clientIdentity.Id, identityTicket);

            return accessToken;
        }

        // https://tools.ietf.org/html/rfc6749#section-4.4
        internal AccessToken ProcessClientCredentialsGrantRequest(HttpRequestMessageProperty request, NameValueCollection parameters)
        {
            // Without impersonate_as the ticket's username is the client id, and any roles
            // parameter is ignored. This grant never creates a refresh token.
            DbClientIdentity clientIdentity = ValidateClientCredentials(request);
            var identityTicket = new IdentityTicket { Username = clientIdentity.Id };

            string impersonateAs = parameters["impersonate_as"];
            if (!String.IsNullOrEmpty(impersonateAs))
            {
                if (!clientIdentity.AllowImpersonate) throw new OAuthInvalidGrantException("Impersonation is not allowed for this client");

                identityTicket.Username = impersonateAs;
                identityTicket.ImpersonatingClient = clientIdentity.Id;

                string clientCredentialsRolesCsv = parameters["roles"];
                if (!String.IsNullOrEmpty(clientCredentialsRolesCsv))
                {
                    // Split does not trim, so "admin, user" yields "admin" and " user".
                    identityTicket.Roles = clientCredentialsRolesCsv.Split(',');
                }
            }

            return GenerateAccessToken(identityTicket);
        }

        private AccessToken ProcessPasswordGrantRequest(HttpRequestMessageProperty request, NameValueCollection parameters)
        {
            // Client credentials are checked first, so a bad client fails with 401 before any user
            // password check.
            DbClientIdentity clientIdentity = ValidateClientCredentials(request);

            string username = parameters["username"];

            if (!Membership.ValidateUser(username, parameters["password"]))
            {
                throw new OAuthInvalidGrantException("Incorrect resource owner credentials.");
            }

            // ShouldPopulateRoles makes roles resolve on each request. It also means the refresh
            // token is stored without ticket data and without an expiry.
            var identityTicket = new IdentityTicket { Username = username, ShouldPopulateRoles = true };
            AccessToken accessToken = GenerateAccessToken(identityTicket);
            accessToken.RefreshToken = CreateRefreshToken(clientIdentity.Id, identityTicket);

            return accessToken;
        }

        private AccessToken ProcessRefreshTokenGrantRequest(HttpRequestMessageProperty request, NameValueCollection parameters)
        {
            // Checks run in order: client credentials, presence, existence, expiry (only when set)
            // and ownership. Ownership is compared case-insensitively here, unlike the
            // authorization code check.
            DbClientIdentity clientIdentity = ValidateClientCredentials(request);

            string refreshToken = parameters["refresh_token"];
            if (string.IsNullOrEmpty(refreshToken))
            {
                throw new OAuthInvalidRequestException("Missing refresh_token parameter.");
            }

            DbOAuthRefreshToken dbRefreshToken = _oAuthRefreshTokenRepository.GetById(refreshToken);
            if (dbRefreshToken == null)
            {
                throw new OAuthInvalidGrantException("Refresh token does not exists.");
            }

            if (dbRefreshToken.Expires.HasValue && dbRefreshToken.Expires < DateTime.Now)
            {
                throw new OAuthInvalidGrantException("Refresh token has expired.");
            }

            if (!string.Equals(dbRefreshToken.ClientIdentity, clientIdentity.Id, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new OAuthInvalidGrantException("Refresh token do not belong to the authenticated client.");
            }

            IdentityTicket identityTicket = IdentityTicket.Parse(dbRefreshToken.Data);
            // For tickets without fixed roles, the membership user is re-read on each refresh, so
            // a deleted, unapproved or locked-out user cannot renew. Passing true to GetUser also
            // updates the user's last-activity time.
            if (identityTicket == null || identityTicket.ShouldPopulateRoles)
            {
                // Pick up any changes made to the user
                MembershipUser user = Membership.GetUser(dbRefreshToken.ResourceOwner, true);
                if (user == null) { throw new OAuthInvalidGrantException("Resource owner does not exist."); }
                if (!user.IsApproved) { throw new OAuthInvalidGrantException("Resource owner is not approved."); }
                if (user.IsLockedOut) { throw new OAuthInvalidGrantException("Resource owner is locked out."); }
            }

            // Covers refresh tokens whose stored data does not give a ticket, as password-grant
            // tokens store none.
            if (identityTicket == null)
                identityTicket = new IdentityTicket { Username = dbRefreshToken.ResourceOwner, ShouldPopulateRoles = true };

            var newAccessToken = GenerateAccessToken(identityTicket);
            // The same refresh token is returned, so refreshing does not rotate it.
            newAccessToken.RefreshToken = refreshToken;

            return newAccessToken;
        }

        internal virtual DbClientIdentity ValidateClientCredentials(HttpRequestMessageProperty request)
        {
            string ivAuthHeaderValue = request.Headers["IVAuthorization"];
            string basicAuthHeaderValue = request.Headers[HttpRequestHeader.Authorization];
            // The first header present is used, with no fallback. A malformed IVAuthorization
            // header therefore fails even when Authorization holds valid credentials.
            string authHeaderValue = ivAuthHeaderValue ?? basicAuthHeaderValue;
            if (authHeaderValue == null)
            {
                throw new OAuthInvalidClientException("AuthHeader not found.");
            }

            if (Log.IsDebugVerboseEnabled)
            {
                Log.DebugVerbose("IVAuthorization: " + Truncate(ivAuthHeaderValue, 100));
                Log.DebugVerbose(HttpRequestHeader.Authorization + ": " + Truncate(basicAuthHeaderValue, 100));
            }

            // A null result means the header could not be split into key and secret. Otherwise
            // element 0 is the client key and element 1 the secret.
            var credentialParts = HttpBasicAuthUtil.ParseBasicAuthHeader(authHeaderValue);
            if (credentialParts == null)
            {
                Log.Debug("Malformed auth header");
                throw new OAuthInvalidClientException("Malformed auth header.");
            }

            var clientKey = credentialParts[0];
            var clientSecret = credentialParts[1];
            var clientIdentity = _clientIdentityService.LookupIdentity(clientKey, clientSecret);
            if (clientIdentity == null)
            {
                throw new OAuthInvalidClientException("Incorrect client credentials.");
            }

            return clientIdentity;
        }

        /// <summary>
        /// Keeps one refresh token per client and resource owner. An existing one is reused, and it
        /// is updated only when the ticket is self-contained. In that case the whole serialized
        /// ticket, not just roles, is stored with a 24-hour expiry. For example, a grant at 10:00
        /// sets expiry to 10:00 the next day, and a repeat grant at 15:00 moves it to 15:00.
        /// </summary>
        private string CreateRefreshToken(string clientKey, IdentityTicket identityTicket)
        {
            if (clientKey == null) throw new ArgumentNullException("clientKey");
            if (identityTicket == null) throw new ArgumentNullException("identityTicket");

            string userRolesCsv = null;
            DateTime? refreshExpiration = null;
            if (!identityTicket.ShouldPopulateRoles)
            {
                userRolesCsv = identityTicket.ToString();
                refreshExpiration = DateTime.Now.Add(ExpirationTimeForCachedUserRoles);
            }

            DbOAuthRefreshToken refreshToken = _oAuthRefreshTokenRepository.GetByClientAndResourceOwner(clientKey, identityTicket.Username);

            if (refreshToken != null)
            {
                if (userRolesCsv != null)
                {
                    refreshToken.Data = userRolesCsv;
                    refreshToken.Expires = refreshExpiration;
                    _oAuthRefreshTokenRepository.Update(refreshToken);
                }

                // For tickets with ShouldPopulateRoles the existing record is returned untouched,
                // keeping its data and expiry.
                return refreshToken.RefreshToken;
            }

            DbOAuthRefreshToken newRefreshToken = _oAuthRefreshTokenRepository.CreateRefreshToken(
                clientKey, identityTicket.Username, userRolesCsv, refreshExpiration);

            return newRefreshToken.RefreshToken;
        }

        private static void SendResponse(
            ref RequestContext requestContext,
            object data,
            HttpStatusCode statusCode = HttpStatusCode.OK,
            IList<KeyValuePair<HttpResponseHeader, string>> additionalHeaders = null)
        {
            try
            {
                // A string is sent verbatim, an OAuthException uses its own JSON form, any other
                // object is serialized as indented JSON without nulls, and null yields an empty
                // body.
                string responseJson = string.Empty;

                var strData = data as string;
                if (strData != null)
                {
                    responseJson = strData;
                }
                else if (data != null)
                {
                    var oauthEx = data as OAuthException;
                    responseJson = oauthEx != null ? oauthEx.ToJsonResponse() :
                        JsonConvert.SerializeObject(data, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                }

                var dataBytes = Encoding.UTF8.GetBytes(responseJson);
                // The raw body writer with WebContentFormat.Raw sends the bytes exactly as
                // produced, not wrapped in an XML or JSON message envelope.
                Message message = Message.CreateMessage(MessageVersion.None, null, new RawBodyWriter(dataBytes));
                message.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Raw));
                var responseProperty = new HttpResponseMessageProperty { StatusCode = statusCode };

                var httpRequestProperty = (HttpRequestMessageProperty)requestContext.RequestMessage.Properties[HttpRequestMessageProperty.Name];
                var origin = httpRequestProperty.Headers["Origin"];
                // Only the host's own origin is allowed; no other origin is configured for the token endpoint.
                if (!string.IsNullOrEmpty(origin) && string.Equals(origin, requestContext.RequestMessage.Headers.To?.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
                {
                    responseProperty.Headers.Add("Access-Control-Allow-Origin", origin);
                    responseProperty.Headers.Add("Access-Control-Allow-Credentials", "true");
                }

                responseProperty.Headers[HttpResponseHeader.ContentType] = "application/json;charset=UTF-8";
                // Token responses carry credentials, so both headers tell clients and proxies not
                // to cache them.
                responseProperty.Headers[HttpResponseHeader.CacheControl] = "no-store";
                responseProperty.Headers[HttpResponseHeader.Pragma] = "no-cache";
                if (additionalHeaders != null && additionalHeaders.Count > 0)
                {
                    foreach (var entry in additionalHeaders)
                    {
                        // Extra headers are applied last, so they can replace the content-type and
                        // cache headers set above.
                        responseProperty.Headers[entry.Key] = entry.Value;
                    }
                }

                message.Properties.Add(HttpResponseMessageProperty.Name, responseProperty);
                requestContext.Reply(message);
                // The context has been replied to, and nulling the caller's reference keeps it
                // from being used again.
                requestContext = null;
            }
            catch (Exception ex)
            {
                Log.Error("Error sending response", ex);
                // Rethrown errors escape ProcessRequest, because its catch blocks call this method
                // themselves.
                throw;
            }
        }

        internal virtual AccessToken GenerateAccessToken(IdentityTicket identityTicket)
        {
            // The serialized ticket is registered for 3600 seconds, matching the ExpiresIn
            // reported to the client. The returned key is the bearer token that GetIdentityTicket
            // later resolves.
            string authToken = _ticketRepository.RegisterAuthenticationTicket(new TicketEntry(identityTicket.ToString(), TimeSpan.FromSeconds(3600)));

            var accessToken = new AccessToken
            {
                Token = authToken,
                TokenType = AuthorizationTokenType,
                ExpiresIn = 3600
            };

            return accessToken;
        }

        protected internal virtual IdentityTicket GetIdentityTicket(string token)
        {
            string data = _ticketRepository.GetRegisteredAuthenticationTicket(token);
            // A missing or empty entry returns null, which ExtractIdentityTicket counts as a miss
            // and retries.
            if (String.IsNullOrEmpty(data)) return null;
            return IdentityTicket.Parse(data);
        }
    }
}
