using System;
using System.Web.Security;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Web.Configuration;
using Microsoft.Extensions.Options;

namespace QuasaRo.Common.Web.Security
{
    /// <summary>
    /// Cache for group/role lookups on AD - since calls to the Role provider are relative expensive,
    /// this is a poor mans approach to caching roles resolved from AD
    /// </summary>
    class RolesCacheImplementation : IRolesCache
    {
        /// <summary>
        /// Role lookups are cached under keys built by CreateKey, with the expiry taken from
        /// RolesCacheTimeout (two minutes by default).
        /// </summary>
        private readonly MicroCache _microCache;
        private readonly IOptions<QuasaRoCommonWebOptions> _options;

        public RolesCacheImplementation(MicroCache microCache, IOptions<QuasaRoCommonWebOptions> options)
        {
            _microCache = microCache;
            _options = options;
        }

        public string[]? GetRolesForUser(string username)
        {
            // Returns null rather than an empty array when roles are disabled, and nothing is
            // cached in that case.
            if (!Roles.Enabled)
            {
                return null;
            }

            return _microCache.GetOrCreate(CreateKey(username), key =>
            {
                return Roles.GetRolesForUser(username);
            }, _options.Value.RolesCacheTimeout);
        }

        /// <summary>
        /// Builds the same key as GetRolesForUser, so a user's cached roles can be dropped after
        /// their memberships change.
        /// </summary>
        public void InvalidateCache(string username)
        {
            _microCache.Invalidate(CreateKey(username));
        }

        internal static string CreateKey(string username)
        {
            if (username == null)
            {
                throw new ArgumentNullException(nameof(username));
            }

            // Lower-casing makes "Bob" and "bob" share one entry. A null username throws rather
            // than producing a shared key.
            return "RC_GRFU:" + username.ToLower();
        }
    }
}
