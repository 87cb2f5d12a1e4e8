/*
 * Wraps another IOAuthAccessTokenRepository with an in-process cache keyed by the access-token
 * string. A registration goes to the wrapped repository first, and its result is cached until the
 * token's own expiry. Lookups are served from the cache or fall back to the wrapped repository.
 * Unregistering removes the token from both, repository first.
 */
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Security;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess;
using System;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal class OAuthAccessTokenCachedRepository : IvCachedRepositoryBase<IOAuthAccessTokenRepository>, IOAuthAccessTokenRepository
    {
        private readonly CacheHelper _localCache;

        public OAuthAccessTokenCachedRepository(IOAuthAccessTokenRepository repository) : base(repository)
        {
            _localCache = new CacheHelper(IVObjectFactory.GetInstance<IInProcessObjectCache>(), typeof(OAuthAccessTokenCachedRepository));
        }

        public virtual DbOAuthAccessToken RegisterAuthenticationTicket(TicketEntry ticketEntry)
        {
            var accessToken = Repository.RegisterAuthenticationTicket(ticketEntry);
            _localCache.AddOrUpdate(accessToken.AccessToken, CacheHelper.NoSlidingExpiration, accessToken.Expires, accessToken);
            return accessToken;
        }

        public virtual DbOAuthAccessToken GetRegisteredAuthenticationTicket(string accessToken)
        {
            // When the repository returns null, the expiry function falls back to one hour from
            // now.
            return _localCache.GetOrCreate(accessToken,
                null, // Sliding cache policy
                v => v?.Expires ?? DateTime.UtcNow.AddHours(1), // Use access token expiry as cache expiry
                () => Repository.GetRegisteredAuthenticationTicket(accessToken));
        }

        public virtual void UnregisterAccessToken(string accessToken)
        {
            Repository.UnregisterAccessToken(accessToken);
            // The cache entry is dropped only after the repository call returns, so if that call
            // throws, the cached token stays.
            _localCache.Remove(accessToken);
        }
    }
}
