/*
 * Implements the OWIN OAuth server callbacks for four cases: a PIN-based authorization-code flow,
 * client credentials (optionally impersonating a user through supplied claims), resource-owner
 * password grants, and refresh-token grants. Clients authenticate with a Basic header. The
 * authenticated client record and an IdentityTicket of claims are stored in the OWIN context under
 * the two public keys, where later callbacks here and IvOAuthRefreshTokenProvider read them.
 * Client validation and the password grant catch failures and report them on the context:
 * OAuthException data becomes the error with status 401, and other exceptions become "Bad request"
 * with the exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Common.Security;
using QuasaRo.Common.Security.OAuth;
using QuasaRo.Common.Serialization;
using QuasaRo.Core.Common.Client;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Security.OAuth;
using QuasaRo.Core.Common.Services;
using QuasaRo.Web.Security;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using ClaimTypes = System.IdentityModel.Claims.ClaimTypes;

namespace QuasaRo.UI.Mvc.Security
{
    /// <summary>
    /// OAuth 2.0 Profiles provider 
    /// </summary>
    public class IvOAuthAuthorizationServerProvider : OAuthAuthorizationServerProvider
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(IvOAuthAuthorizationServerProvider));
        /// <summary>
        /// Lazy defers resolving the service from the container until first use; the one instance
        /// is shared by every provider object and request.
        /// </summary>
        private static readonly Lazy<IClientIdentityService> ClientIdentityServiceLazy =
            new Lazy<IClientIdentityService>(IVObjectFactory.GetInstance<IClientIdentityService>);
        /// <summary>
        /// The SDK channel is created once, on first PIN request, and reused for all later calls.
        /// </summary>
        private static readonly Lazy<IOAuthService> OAuthServiceLazy =
            new Lazy<IOAuthService>(() => ClientFactory.GetSdkClient().CreateChannel<IOAuthService>());

        /// <summary>
        /// Claims for the token being issued; written by ValidateClientAuthentication and
        /// GrantResourceOwnerCredentials, read by GrantClientCredentials and the refresh-token
        /// provider.
        /// </summary>
        public const string IdentityTicketKey = "iv:identityTicket";
        /// <summary>
        /// The authenticated DbClientIdentity; written by ValidateClientRedirectUri and
        /// ValidateClientAuthentication, read by AuthorizeEndpoint and the refresh-token provider.
        /// </summary>
        public const string ClientIdentityKey = "iv:clientIdentity";

        #region AuthorizationCodeGrant
        /// <summary>
        /// Validates the client and the redirect uri
        /// </summary>
        public override Task ValidateClientRedirectUri(OAuthValidateClientRedirectUriContext context)
        {
            // Every exception below, including the deliberate ones, is turned into an error with
            // its message and the context is left unvalidated.
            try
            {
                var responseType = context.Request.Query["response_type"];
                // Only response_type=code together with code_type=pin is accepted; any other
                // combination throws and reaches the catch.
                if (responseType == "code")
                {
                    var codeType = context.Request.Query["code_type"];
                    if (codeType == "pin")
                    {
                        // Authenticates the client from its Basic header; the record is kept so
                        // AuthorizeEndpoint can register the PIN against its Id.
                        var dbClientIdentity = ValidateClientCredentials(context.Request);
                        context.OwinContext.Set(ClientIdentityKey, dbClientIdentity);

                        //Since the client does not have a valid redirect url (null or a confidential client) we validate it.
                        if (!String.IsNullOrEmpty(dbClientIdentity.RedirectUrl))
                            throw new OAuthInvalidClientException("The client does not support Pin number generation. It has a RedirectUrl"); 

                        // PIN clients have no redirect URI, so a placeholder value is validated
                        // instead.
                        context.Validated("N/A");
                    }
                    else
                    {
                        throw new NotSupportedException("code_type '" + codeType + "' is not supported. The only supported code type is 'pin'");
                    }
                }
                else
                {
                    throw new NotSupportedException("response_type " + responseType + " is not supported");
                }
                
                return Task.FromResult(0);
            }
            catch (Exception ex)
            {
                context.SetError(ex.Message);
                return Task.FromResult(0);
            }
        }

        #endregion

        #region AuthorizationCodeGrant2

        /// <summary>
        /// Accepts every authorize request; it relies on the checks already made in
        /// ValidateClientRedirectUri.
        /// </summary>
        public override Task ValidateAuthorizeRequest(OAuthValidateAuthorizeRequestContext context)
        {
            context.Validated();
            return Task.FromResult(0);
        }

        public override Task AuthorizeEndpoint(OAuthAuthorizeEndpointContext context)
        {
            // Null if ValidateClientRedirectUri did not store it, which would fail when a new PIN
            // is registered.
            var dbClientIdentity = context.OwinContext.Get<DbClientIdentity>(ClientIdentityKey);

            var responseType = context.Request.Query["response_type"];
            var codeType = context.Request.Query["code_type"];
            var pin = context.Request.Query["pin"];
            // The endpoint writes its own JSON body and then calls RequestCompleted so the
            // middleware adds no response of its own.
            context.Response.ContentType = "application/json";

            // For any other parameters nothing is written and the request completes with an empty
            // body.
            if (responseType == "code" && codeType == "pin")
            {
                // No pin means the client wants a new one; a pin means it is polling the state of
                // an earlier one.
                if (string.IsNullOrEmpty(pin))
                {
                    pin = OAuthServiceLazy.Value.RegisterPinCode(dbClientIdentity.Id);

                    // expires_in is the fixed 300 seconds (5 × 60) and is not taken from the
                    // service.
                    context.Response.Write(JsonConverter.Default.Serialize(new
                    {
                        code = pin,
                        expires_in = 5 * 60,
                    }));
                }
                else
                {
                    //Check the status of given pin number
                    var authInfo = OAuthServiceLazy.Value.GetAuthorizationInfo(pin);
                    // Remaining lifetime in whole seconds, truncated and clamped at zero: an
                    // expiry 90.7 s ahead gives 90, one 10 s in the past gives -10 and then 0.
                    int expiresInSeconds = Math.Max((int)(authInfo.Expires.Subtract(DateTime.UtcNow)).TotalSeconds, 0);
                    // Any state other than Granted reports 0 regardless of the stored expiry.
                    if (authInfo.State != OAuthAuthorizationState.Granted)
                        expiresInSeconds = 0;
                    // state is the enum name in lower case.
                    context.Response.Write(JsonConverter.Default.Serialize(new
                    {
                        state = authInfo.State.ToString().ToLower(),
                        code = authInfo.Code,
                        expires_in = expiresInSeconds,
                    }));
                }
            }

            context.RequestCompleted();

            return Task.FromResult(0);
        }


        #endregion

        #region ResourceOwnerCredentialsGrant

        /// <summary>
        /// Runs for token-endpoint requests and decides which identity the issued token will carry.
        /// </summary>
        public override async Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            try
            {
                var request = context.Request;
                var dbClientIdentity = ValidateClientCredentials(request);

                if (dbClientIdentity != null)
                {
                    var claims = new List<ClaimInfo>();
                    var identityTicket = new IdentityTicket { Claims = claims };

                    // impersonate_claims takes precedence; impersonate_as and roles are read only
                    // when it yields null (absent or no well-formed pairs).
                    var impersonificationClaims = GetImpersonificationClaims(context.Parameters) ??
                        GetLegacyImpersonificationClaims(context.Parameters);
                    // Impersonation requires the client's AllowImpersonate flag; the ticket then
                    // holds the requested claims plus a claim naming the acting client, not the
                    // client's own Name claim.
                    if (impersonificationClaims != null && impersonificationClaims.Count > 0) // impersonify
                    {
                        if (!dbClientIdentity.AllowImpersonate)
                        {
                            throw new OAuthInvalidGrantException("Impersonation is not allowed for this client");
                        }
                        claims.AddRange(impersonificationClaims);
                        claims.Add(new ClaimInfo("http://schemas.quasaro.se/ws/2016/identity/claims/impersonatingclient", dbClientIdentity.Id));
                    }
                    else // handle as client
                    {
                        // Without impersonation the client Id serves as both the Name and the
                        // client-identity claim.
                        claims.Add(new ClaimInfo(ClaimTypes.Name, dbClientIdentity.Id));
                        claims.Add(new ClaimInfo("http://schemas.quasaro.se/ws/2016/identity/claims/clientidentity", dbClientIdentity.Id));
                    }
                    // always approved for client credentials
                    claims.RemoveAll(c =>
                        c.Type == "http://schemas.quasaro.se/ws/2016/identity/claims/isApproved" ||
                        c.Type == "http://schemas.quasaro.se/ws/2016/identity/claims/hostManagementClaimType");
                    // The preceding removal drops any approval or host-management claims supplied
                    // through impersonate_claims, so exactly one approval claim, set to "true",
                    // remains.
                    claims.Add(new ClaimInfo("http://schemas.quasaro.se/ws/2016/identity/claims/isApproved", "true"));
                    context.OwinContext.Set(IdentityTicketKey, identityTicket);
                    context.OwinContext.Set(ClientIdentityKey, dbClientIdentity);
                    // The client Id becomes the validated client id of the token request.
                    context.Validated(dbClientIdentity.Id);
                }

                await base.ValidateClientAuthentication(context);
            }
            catch (OAuthException ex)
            {
                Log.Warn("Client validation failed", ex);
                string errorUri = null;
                // ErrorUri is optional and is converted to a string only when present.
                if (ex.OAuthErrorData.ErrorUri != null)
                {
                    errorUri = ex.OAuthErrorData.ErrorUri.ToUrl();
                }
                context.SetError(ex.OAuthErrorData.Error, ex.OAuthErrorData.ErrorDescription, errorUri);
                // OAuth errors answer 401; other exceptions below leave the status code to the
                // middleware.
                context.Response.StatusCode = 401;
            }
            catch (Exception ex)
            {
                Log.Error("Client validation failed", ex);
                context.SetError("Bad request", ex.Message);
            }
        }

        /// <summary>
        /// Parses impersonate_claims in the form type1=value1,type2=value2.
        /// </summary>
        internal static IList<ClaimInfo> GetImpersonificationClaims(IReadableStringCollection parameters)
        {
            var claimsParam = parameters["impersonate_claims"];
            if (string.IsNullOrEmpty(claimsParam))
            {
                return null;
            }

            var claims = new List<ClaimInfo>();

            // parse claims from parameter with format type1=value1,type2=value2
            var claimParts = claimsParam.Split(',');
            foreach (var claimPart in claimParts)
            {
                var splitIndex = claimPart.IndexOf('=');
                // A part is kept only if it has an '=' that is neither its first nor its last
                // character: "a=b" is kept, while "=b", "a=" and "ab" are skipped. The split is at
                // the first '=', so "a=b=c" gives type "a" and value "b=c".
                if (splitIndex >= 1 && splitIndex < claimPart.Length - 1)
                {
                    var type = claimPart.Substring(0, splitIndex);
                    var value = claimPart.Substring(splitIndex + 1);
                    claims.Add(new ClaimInfo(type, value));
                }
            }

            // Returns null rather than an empty list so the caller's ?? falls back to the legacy
            // parameters.
            if (claims.Count == 0)
            {
                return null;
            }

            return claims;
        }

        private static string CreateIdentity(string identity)
        {
            // Prepends the configured identity prefix to a user or role name.
            return QuasaRoCommonConfigUtil.Options.IdentityPrefix + identity;
        }

        /// <summary>
        /// Builds claims from impersonate_as and a comma-separated roles list.
        /// </summary>
        internal static IList<ClaimInfo> GetLegacyImpersonificationClaims(IReadableStringCollection parameters)
        {
            var impersonateAs = parameters["impersonate_as"];
            if (string.IsNullOrEmpty(impersonateAs))
            {
                return null;
            }
            var claims = new List<ClaimInfo>();
            var fixedIdentity = CreateIdentity(impersonateAs);
            // The impersonated user's Name claim carries the prefixed identity.
            claims.Add(new ClaimInfo(ClaimTypes.Name, fixedIdentity));

            var list = parameters["roles"];
            if (!String.IsNullOrEmpty(list))
            {
                // Each role is prefixed too; an empty entry, as in "a,,b", yields a role that is
                // only the prefix.
                claims.AddRange(
                    from roleName in list.Split(',')
                    select new ClaimInfo(System.Security.Claims.ClaimTypes.Role, CreateIdentity(roleName)));
            }

            if (claims.Count == 0)
            {
                return null;
            }

            return claims;
        }

        public override async Task GrantClientCredentials(OAuthGrantClientCredentialsContext context)
        {
            // Claims that ValidateClientAuthentication stored for this request are converted into
            // the ticket for the configured authentication type.
            var identityTicket = context.OwinContext.Get<IdentityTicket>(IdentityTicketKey);
            string authenticationType = context.Options.AuthenticationType;
            AuthenticationTicket ticket = await OAuthUtil.GetAuthenticationTicketAsync(context.OwinContext, authenticationType, identityTicket);
            context.Validated(ticket);
            await base.GrantClientCredentials(context);
        }

        public override async Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            try
            {
                // An empty user name is rejected before any lookup.
                if (string.IsNullOrEmpty(context.UserName))
                {
                    throw new OAuthInvalidGrantException("Missing resource owner credentials.");
                }
                var localUserManager = LocalSecurityManager.GetUserManager(context.Request.Context);

                var validateResult = await localUserManager.ValidateUserAsync(context.UserName, context.Password);
                // Each failure status maps to invalid_grant with its own description; an unknown
                // status throws ArgumentOutOfRangeException, which the general catch reports as
                // "Bad request".
                switch (validateResult.Status)
                {
                    case ValidateUserStatus.LoginFailed:
                        throw new OAuthInvalidGrantException("Incorrect resource owner credentials.");
                    case ValidateUserStatus.AccountLockedOut:
                        throw new OAuthInvalidGrantException("Resource owner account is locked out.");
                    case ValidateUserStatus.AccountIsNotApproved:
                        throw new OAuthInvalidGrantException("Resource owner account is not approved.");
                    case ValidateUserStatus.Ok:
                        {
                            var claims = await localUserManager.ValidateUserAndGetClaimsAsync(
                                new ValidateUserAndGetClaimsRequest(
                                    context.UserName, 
                                    AuthenticationMethod.OAuth));
                            // ShouldPopulateRoles makes the refresh-token provider store no cached
                            // claims and fetch them again on every refresh.
                            var identityTicket = new IdentityTicket
                            {
                                Claims = claims.ToClaimInfo(),
                                ShouldPopulateRoles = true
                            };

                            // Stored so IvOAuthRefreshTokenProvider.Create can build the refresh
                            // token from these claims.
                            context.OwinContext.Set(IdentityTicketKey, identityTicket);
                            var ticket = await OAuthUtil.GetAuthenticationTicketAsync(context.OwinContext, context.Options.AuthenticationType, identityTicket);
                            // Without AllowRefresh the refresh-token provider issues no refresh
                            // token.
                            ticket.Properties.AllowRefresh = true;
                            context.Validated(ticket);
                            break;
                        }
                    default:
                        throw new ArgumentOutOfRangeException(String.Format("Unsupported value: {0}", validateResult.Status));
                }
            }
            catch (OAuthException ex)
            {
                Log.Warn("Failed granting resource owner credentials", ex);
                string errorUri = null;
                if (ex.OAuthErrorData.ErrorUri != null)
                {
                    errorUri = ex.OAuthErrorData.ErrorUri.ToUrl();
                }
                context.SetError(ex.OAuthErrorData.Error, ex.OAuthErrorData.ErrorDescription, errorUri);
                context.Response.StatusCode = 401;
            }
            catch (Exception ex)
            {
                Log.Error("Failed granting resource owner credentials", ex);
                context.SetError("Bad request", ex.Message);
            }

            // The base handler runs on success and after an error alike.
            await base.GrantResourceOwnerCredentials(context);
        }


        public override Task GrantRefreshToken(OAuthGrantRefreshTokenContext context)
        {
            // Reissues the ticket that IvOAuthRefreshTokenProvider.ReceiveAsync rebuilt, with no
            // further checks here.
            context.Validated(context.Ticket);
            return base.GrantRefreshToken(context);
        }

        #endregion

        /// <summary>
        /// Reads Basic credentials from the request and returns the matching client record,
        /// throwing OAuthInvalidClientException when the header is missing, malformed or does not
        /// match a client.
        /// </summary>
        internal virtual DbClientIdentity ValidateClientCredentials(IOwinRequest request)
        {
            var ivAuthHeader = request.Headers["IVAuthorization"];
            var normalAuthHeader = request.Headers["Authorization"];
            // IVAuthorization wins when both headers are present.
            var authHeader = ivAuthHeader ?? normalAuthHeader;
            if (authHeader == null)
            {
                throw new OAuthInvalidClientException("AuthHeader not found.");
            }
            // The verbose entry records only whether each header is set, never its value.
            Log.Verbose(() =>
                {
                    return String.Format("Request:{0}\r\n{1}: {2}\r\n{3}: {4}",
                        request.Uri,
                        "IVAuthorization", ivAuthHeader != null ? "<set>" : "<null>",
                        HttpRequestHeader.Authorization, normalAuthHeader != null ? "<set>" : "<null>");
                });

            // A successful parse gives the user name at index 0 and the password at index 1.
            var usernameAndPassword = HttpBasicAuthUtil.ParseBasicAuthHeader(authHeader);
            if (usernameAndPassword == null)
            {
                Log.Debug("Malformed auth header.");
                throw new OAuthInvalidClientException("Malformed auth header.");
            }
            var username = usernameAndPassword[0];
            var password = usernameAndPassword[1];
            var dbClientIdentity = ClientIdentityServiceLazy.Value.LookupIdentity(username, password);

            if (dbClientIdentity == null)
            {
                Log.Warn("Incorrect client/password supplied. Client:'" + username + "'");
                throw new OAuthInvalidClientException("Incorrect client credentials.");
            }
            return dbClientIdentity;
        }

        /// <summary>
        /// Returns "&lt;null&gt;" for null, the string itself up to maxLength, or else its first
        /// maxLength characters (a 150-character string gives 100); a maxLength of zero or less
        /// throws.
        /// </summary>
        protected static string Truncate(string s, int maxLength = 100)
        {
            if (maxLength <= 0)
                throw new ArgumentException("Cannot specify a maxLength less or equal to zero", "maxLength");
            if (s == null)
                return "<null>";
            if (s.Length <= maxLength)
                return s;
            return s.Substring(0, maxLength);
        }

        private ILocalSecurityManager LocalSecurityManager
        {
            get
            {
                // Read from the factory on every access; only a local security manager can
                // validate users and fetch their claims.
                var localSecurityManager = SecurityManagerFactory.Instance.SecurityManager as ILocalSecurityManager;
                if (localSecurityManager == null)
                {
                    throw new QuasaRoConfigurationException("Configured SecurityManager is not a ILocalSecurityManager");
                }
                return localSecurityManager;
            }
        }

    }
}
