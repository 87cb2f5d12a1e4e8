/*
 * Issues and redeems refresh tokens that are stored through a repository. Create runs for tickets
 * that allow refresh and reads the IdentityTicket and client record that
 * IvOAuthAuthorizationServerProvider left in the OWIN context. It reuses, updates or creates a
 * token row for each client and resource-owner pair. ReceiveAsync looks up the presented token,
 * checks its expiry and owning client, and rebuilds claims, fetching them again when none are
 * cached. It then stores the new IdentityTicket under the shared key and sets the ticket. Any
 * failure in ReceiveAsync is logged and leaves no ticket, which rejects the refresh.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using QuasaRo.Common;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Security;
using QuasaRo.Common.Security.OAuth;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Security.OAuth;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Web.Security;
using Microsoft.Owin.Security.Infrastructure;

namespace QuasaRo.UI.Mvc.Security
{
    public class IvOAuthRefreshTokenProvider : IAuthenticationTokenProvider
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(IvOAuthRefreshTokenProvider));

        private readonly IOAuthRefreshTokenRepository _oAuthRefreshTokenRepository = IVObjectFactory.GetInstance<IOAuthRefreshTokenRepository>();
        /// <summary>
        /// Lifetime of tokens that carry cached claims, taken from the configured refresh-token
        /// expiration hours.
        /// </summary>
        private static readonly TimeSpan ExpirationTimeForCachedUserRoles = TimeSpan.FromHours(ApplicationSettings.Instance.OAuthRefreshTokenExpirationHours);
        /// <summary>
        /// A stored token with less than an hour left is not handed out again; a new one is created
        /// instead.
        /// </summary>
        private static readonly TimeSpan MinExpirationTimeForReturnedRefreshTokens = TimeSpan.FromHours(1);


        private ILocalSecurityManager LocalSecurityManager
        {
            get
            {
                var localSecurityManager = SecurityManagerFactory.Instance.SecurityManager as ILocalSecurityManager;
                if (localSecurityManager == null)
                {
                    throw new QuasaRoConfigurationException("Configured SecurityManager is not a ILocalSecurityManager");
                }
                return localSecurityManager;
            }
        }

        public void Create(AuthenticationTokenCreateContext context)
        {
            // Tickets without AllowRefresh, where null counts as false, get no refresh token.
            if (!context.Ticket.Properties.AllowRefresh.GetValueOrDefault())
            {
                return;
            }
            var identityTicket = context.OwinContext.Get<IdentityTicket>(IvOAuthAuthorizationServerProvider.IdentityTicketKey);
            // Must have been stored during client validation; a missing record makes the Id access
            // below throw.
            var clientIdentity = context.OwinContext.Get<DbClientIdentity>(IvOAuthAuthorizationServerProvider.ClientIdentityKey);
            var refreshTokenId = CreateRefreshToken(clientIdentity.Id, identityTicket);
            context.SetToken(refreshTokenId);

        }

        public async Task CreateAsync(AuthenticationTokenCreateContext context)
        {
            // Create is synchronous, so it runs on the thread pool.
            await Task.Run(() => Create(context));
        }

        public void Receive(AuthenticationTokenReceiveContext context)
        {
            throw new NotSupportedException("Only ReceiveAsync is supported.");
        }

        public async Task ReceiveAsync(AuthenticationTokenReceiveContext context)
        {
            try
            {
                var dbClientIdentity = context.OwinContext.Get<DbClientIdentity>(IvOAuthAuthorizationServerProvider.ClientIdentityKey);

                var refreshTokenValue = context.Token;
                if (string.IsNullOrEmpty(refreshTokenValue))
                {
                    throw new OAuthInvalidRequestException("Missing refresh_token parameter.");
                }
                var dbRefreshToken = _oAuthRefreshTokenRepository.GetById(refreshTokenValue);
                if (dbRefreshToken == null)
                {
                    throw new OAuthInvalidGrantException("Refresh token does not exists.");
                }
                // A token with no expiry never expires; the check uses local time, as
                // CreateRefreshToken does when it stores the expiry.
                if (dbRefreshToken.Expires != null && dbRefreshToken.Expires < DateTime.Now)
                {
                    throw new OAuthInvalidGrantException("Refresh token has expired.");
                }
                // The token must belong to the authenticated client; the Ids are compared
                // case-insensitively.
                if (!String.Equals(dbRefreshToken.ClientIdentity, dbClientIdentity.Id, StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new OAuthInvalidGrantException("Refresh token do not belong to the authenticated client.");
                }

                var identityTicket = IdentityTicket.Parse(dbRefreshToken.Data);
                // When no ticket is parsed, or the stored ticket asks for role population, the
                // resource owner's claims are fetched again.
                if (identityTicket == null || identityTicket.ShouldPopulateRoles)
                {
                    //Fetch claims.
                    var localUserManager =
                        LocalSecurityManager.GetUserManager(context.OwinContext);

                    var claims = await localUserManager.ValidateUserAndGetClaimsAsync(
                        new ValidateUserAndGetClaimsRequest(
                            dbRefreshToken.ResourceOwner, 
                            AuthenticationMethod.OAuth));
                    // The fetched claims must include an approval claim with the value "true".
                    if (!claims.Any(c => c.Type == "http://schemas.quasaro.se/ws/2016/identity/claims/isApproved" && c.Value == "true"))
                    {
                        throw new OAuthInvalidGrantException("Resource owner is not approved.");
                    }

                    identityTicket = new IdentityTicket
                            {
                                Claims = claims.ToClaimInfo(), 
                                ShouldPopulateRoles = true
                            };
                }

                context.OwinContext.Set(IvOAuthAuthorizationServerProvider.IdentityTicketKey, identityTicket);

                // The rebuilt ticket always uses the "bearer" authentication type.
                var ticket = await OAuthUtil.GetAuthenticationTicketAsync(context.OwinContext, "bearer", identityTicket);

                // The expiry comes from the stored token, or is one hour from now when the token
                // has none.
                ticket.Properties.ExpiresUtc = dbRefreshToken.Expires ?? DateTime.UtcNow.AddHours(1);
                ticket.Properties.AllowRefresh = true;

                context.SetTicket(ticket);

            }
            catch (Exception ex)
            {
                // The exception is swallowed; because no ticket was set, the middleware rejects
                // the refresh request.
                Log.Warn("RefreshToken grant failed.", ex);
            }
        }

        private string CreateRefreshToken(string clientKey, IdentityTicket identityTicket)
        {
            if (clientKey == null)
            {
                throw new ArgumentNullException("clientKey");
            }
            if (identityTicket == null)
            {
                throw new ArgumentNullException("identityTicket");
            }
            string data = null;
            DateTime? expires = null;
            // Only tickets that do not need role population have their claims cached with an
            // expiry; the others are stored with null data and no expiry.
            if (identityTicket.ShouldPopulateRoles == false)
            {
                data = identityTicket.ToString();
                expires = DateTime.Now.Add(ExpirationTimeForCachedUserRoles);
            }
            // One row is kept for each client and resource-owner pair.
            var refreshToken = _oAuthRefreshTokenRepository.GetByClientAndResourceOwner(clientKey, identityTicket.GetUserIdentifier());
            if (refreshToken != null)
            {
                // When there are cached claims, the existing row is refreshed in place and keeps
                // its token string.
                if (data != null) // Update cache.
                {
                    refreshToken.Data = data;
                    refreshToken.Expires = expires;
                    _oAuthRefreshTokenRepository.Update(refreshToken);
                    return refreshToken.RefreshToken;
                }
                // Otherwise the row is reused if it has no expiry or more than an hour left; one
                // expiring in 30 minutes causes a new token to be created below.
                if (refreshToken.Expires == null || refreshToken.Expires.Value > DateTime.Now.Add(MinExpirationTimeForReturnedRefreshTokens))
                {
                    return refreshToken.RefreshToken;
                }
            }
            return _oAuthRefreshTokenRepository.CreateRefreshToken(
                clientKey,
                identityTicket.GetUserIdentifier(),
                data,
                expires).RefreshToken;
        }

    }
}
