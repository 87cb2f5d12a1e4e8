/*
 * Hands out Client instances for the current user, caching them in static dictionaries shared by
 * all factory instances. GetCurrentUserClient picks an identity from configured credentials, from
 * the principal's claims, or from the client security manager. It builds a ClientKey for that
 * identity and lets GetOrCreateClient return a cached client or build one through CreateClient.
 * Cached entries expire 45 minutes after their key was first stored and are swept at most once
 * every five minutes. SDK clients are kept per publish identifier with no expiry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Client.Rest;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuasaRo.Client
{
    public class RestApiClientFactory : IClientFactory
    {
        /// <summary>
        /// Keyed by ClientKey, whose equality uses only the prefixed key string, so the expiry of
        /// an entry comes from the key that was stored first.
        /// </summary>
        private static readonly ConcurrentDictionary<ClientKey, Client> ClientCacheDictionary = new ConcurrentDictionary<ClientKey, Client>();
        private static readonly TimeSpan CleanupInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Static, so the sweep schedule is shared by every factory instance.
        /// </summary>
        private static DateTimeOffset _nextCleanup = DateTimeOffset.Now.Add(CleanupInterval);
        /// <summary>
        /// Never swept and not touched by ClearCache, so one client per publish identifier lives as
        /// long as the process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Client> SdkClientDictionary = new ConcurrentDictionary<string, Client>();
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly ICurrentPrincipalAccessor _currentPrincipalAccessor;
        private readonly IClientSecurityManager _clientSecurityManager;
        private readonly IObjectCache _objectCache;
        private readonly QuasaRoClientOptions _options;

        public RestApiClientFactory(IOptions<QuasaRoClientOptions> options, IObjectCache objectCache, IClientSecurityManager clientSecurityManager, ILogger<RestApiClientFactory> logger, ICurrentPrincipalAccessor currentPrincipalAccessor) : this(options.Value, objectCache, clientSecurityManager, logger, currentPrincipalAccessor)
        {
        }

        /// <summary>
        /// Passing no security manager sends principal-based requests down the claims path of
        /// GetCurrentUserClient.
        /// </summary>
        public RestApiClientFactory(IOptions<QuasaRoClientOptions> options, IObjectCache objectCache, ILogger<RestApiClientFactory> logger, ICurrentPrincipalAccessor currentPrincipalAccessor) : this(options, objectCache,null, logger, currentPrincipalAccessor)
        {
        }

        /// <summary>
        /// Without a principal accessor, the current principal is read from
        /// Thread.CurrentPrincipal.
        /// </summary>
        public RestApiClientFactory(IOptions<QuasaRoClientOptions> options, IObjectCache objectCache, ILogger<RestApiClientFactory> logger) : this(options, objectCache, null, logger, null)
        {
        }
        /// <summary>
        /// One shared instance, so changing it affects every factory that still uses the default
        /// ClaimTypeRemapper.
        /// </summary>
        public static ClaimTypeRemapper DefaultClaimTypeRemapper { get; } = new ClaimTypeRemapper()
        {
        };

        public ClaimTypeRemapper ClaimTypeRemapper { get; set; } = DefaultClaimTypeRemapper;

        public RestApiClientFactory(QuasaRoClientOptions options, IObjectCache objectCache, IClientSecurityManager clientSecurityManager, ILogger<RestApiClientFactory> logger , ICurrentPrincipalAccessor currentPrincipalAccessor)
        {
            _options = options;
            _objectCache = objectCache;
            _clientSecurityManager = clientSecurityManager;
            _logger = logger;
            _currentPrincipalAccessor = currentPrincipalAccessor;
        }

        /// <summary>
        /// Configured credentials with a username win over the principal. After that, an
        /// unauthenticated principal or one without a name is rejected, and then either the claims
        /// path or the security manager path is taken.
        /// </summary>
        public Client GetCurrentUserClient()
        {
            //If current user is configured in application config credentials are used to identify user
            var currentUserIdentity = _options.CurrentUser;
            if (currentUserIdentity != null && !string.IsNullOrEmpty(currentUserIdentity.Username))
            {
                return GetOrCreateClient(
                    new IdentityAuthClientKey(currentUserIdentity),
                    () => CreateClient(currentUserIdentity.Username));
            }

            // The accessor's principal is used when the accessor exists and returns one; otherwise
            // the thread's principal is used.
            var currentPrincipal = _currentPrincipalAccessor?.CurrentPrincipal ?? Thread.CurrentPrincipal;

            _logger.LogTrace($"Principal: {currentPrincipal}");
            _logger.LogTrace($"Type: {currentPrincipal.GetType()}");
            _logger.LogTrace($"Identity: {currentPrincipal.Identity}");
            _logger.LogTrace($"Type: {currentPrincipal.Identity.GetType()}");
            _logger.LogTrace("AuthenticationType: " + currentPrincipal.Identity.AuthenticationType);
            _logger.LogTrace($"IsAuthenticated: {currentPrincipal.Identity.IsAuthenticated}");
            _logger.LogTrace("Name: " + currentPrincipal.Identity.Name);

            if (!currentPrincipal.Identity.IsAuthenticated)
            {
                //Cannot handle unauthenticated user
                throw new QuasaRoClientException("Cannot get current user client since user is not authenticated.");
            }

            if (string.IsNullOrEmpty(currentPrincipal.Identity.Name))
            {
                throw new IdentityNotMappedException("CurrentPrincipal is missing a UserName.");
            }

            if (_clientSecurityManager == null)
            {
                // Without a security manager, the act-as user is the value of the remapped
                // name-identifier claim, and the client key is a hash of all remapped claims.
                var claims = currentPrincipal.GetClaims(false);
                var remappedClaims = ClaimTypeRemapper.Remap(claims).ToList();
                var actAs = remappedClaims.GetClaimValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");
                return GetOrCreateClient(
                    new ClientSecurityManagerClientCredentialsKey(remappedClaims),
                    () => CreateClient(actAs, null,remappedClaims)
                    );
            }

            // The key combines the user, the sorted roles and the remapped claims, so two
            // principals with the same user but different roles get separate clients.
            var userIdentity = _clientSecurityManager.GetUserIdentity(currentPrincipal);
            var roleIdentities = _clientSecurityManager.GetRoleIdentities(currentPrincipal).ToList();

            var remappedAllClaims = ClaimTypeRemapper.Remap(currentPrincipal.GetClaims(true)).ToList();
            return GetOrCreateClient(
                new ClientSecurityManagerClientKey(userIdentity,roleIdentities.ToArray(), remappedAllClaims ),
                () =>
                {
                    // Logged only when a new client is built, not on cache hits.
                    _logger.LogTrace("Roles: " + (roleIdentities.Count == 0 ? "<null>" : roleIdentities.Csv()));
                    return CreateClient(userIdentity, roleIdentities, remappedAllClaims);
                });
        }

        /// <summary>
        /// Every client gets its own token util built from the options and the given identity.
        /// GetSdkClient calls this with no arguments, so its token util gets a null act-as user,
        /// roles and claims.
        /// </summary>
        private Client CreateClient(string actAs = null, IList<string> roles = null, IList<Claim> claims = null)
        {
            var authUtil = new IvOAuthTokenUtil(_options, actAs, roles, claims);
            var channelFactory = new HttpRestClientChannelFactory(_options, authUtil);
            return new Client(_options, _objectCache, channelFactory);
        }

        /// <summary>
        /// Unless forced, returns early until the five-minute mark has passed; it then reschedules
        /// and removes every key whose Expires is before now. For example, a key stored 50 minutes
        /// ago is past its 45-minute expiry and is removed.
        /// </summary>
        private void CleanupExpiredClients(bool force = false)
        {
            if (!force && DateTimeOffset.Now < _nextCleanup) return;
            _nextCleanup = DateTimeOffset.Now.Add(CleanupInterval);
            var now = DateTime.Now;
            var keys = ClientCacheDictionary.Keys
                .Where(k => k.Expires < now).ToList();
            foreach (var key in keys)
            {
                ClientCacheDictionary.TryRemove(key, out var _);
            }
        }

        internal Client GetOrCreateClient(ClientKey key, Func<Client> clientCreator)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            // Runs the timed sweep on every lookup, so stale clients leave the cache even when no
            // new client is created.
            CleanupExpiredClients();
            return ClientCacheDictionary.GetOrAdd(key, (k) =>
            {
                // Runs only on a cache miss, and the forced sweep that follows means a new client
                // also triggers removal of expired ones.
                var client = clientCreator();
                CleanupExpiredClients(true);
                // The factory tries to store the client itself. If another thread stored one
                // first, the stored client is returned; the exception covers a key that can be
                // neither added nor found.
                if (ClientCacheDictionary.TryAdd(key, client)) return client;
                if (ClientCacheDictionary.TryAdd(key, client)) return client;
                if (!ClientCacheDictionary.TryGetValue(key, out client))
                {
                    throw new QuasaRoException("Cannot create client since it exists, but cannot find client anyway since it is reported as non existing. I give up!");
                }
                return client;
            });
        }

        internal class ClientSecurityManagerClientKey : ClientKey
        {
            /// <summary>
            /// Roles are sorted and claims are ordered by value, so the same roles and claims in
            /// another order map to the same key. A null list adds nothing between the separators.
            /// </summary>
            public ClientSecurityManagerClientKey(string userIdentity, IEnumerable<string> roleIdentities, IEnumerable<Claim> claims) : base("c", $"{userIdentity}," +
                    $"{(roleIdentities != null ? roleIdentities.OrderBy(x => x).Csv() : null)}" +
                    $":{(claims != null ? claims.OrderBy(c => c.Value).Select(c=> c.Type + "=" + c.Value ).Csv() : null )}",
                DateTime.Now.AddMinutes(45)
            )
            {
            }
        }

        private class IdentityAuthClientKey : ClientKey
        {
            /// <summary>
            /// The username is lower-cased and joined to the password by a newline. So "User" and
            /// "user" with the same password share a client, while a changed password makes a new
            /// key.
            /// </summary>
            public IdentityAuthClientKey(CredentialsOptions credentials) : base("i", $"{credentials.Username.ToLower()}\n{credentials.Password ?? string.Empty}", DateTime.Now.AddMinutes(45))
            {

            }

            [Obsolete("Use Constructor with CredentialsOptions instead")]
            public IdentityAuthClientKey(IdentityConfigurationElement identity) : base("i", $"{identity.Key.ToLower()}\n{identity.Secret ?? string.Empty}", DateTime.Now.AddMinutes(45))
            {

            }
        }

        internal class ClientKey
        {
            private readonly string _key;
            public DateTime Expires { get; }

            protected ClientKey(string prefix, string key, DateTime expires)
            {
                // The prefix ("c", "i" or "C") keeps key strings from different identity kinds
                // apart. Comparison is ordinal and case-sensitive, so "c" and "C" differ.
                _key = prefix + ":" + key;
                Expires = expires;
            }

            protected bool Equals(ClientKey other)
            {
                return string.Equals(_key, other._key);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                // Keys of different subclasses never match, even when their strings are equal.
                if (obj.GetType() != GetType()) return false;
                return Equals((ClientKey) obj);
            }

            public override int GetHashCode()
            {
                // Hash and equality use only the key string and ignore Expires, so a newly built
                // key finds an entry stored earlier.
                return _key?.GetHashCode() ?? 0;
            }
        }

        internal class ClientSecurityManagerClientCredentialsKey : ClientKey
        {
            public ClientSecurityManagerClientCredentialsKey(IEnumerable<Claim> claims) : base("C", CalculateKey(claims), DateTime.Now.AddMinutes(45))
            {
            }

            private static string CalculateKey(IEnumerable<Claim> claims)
            {
                // Claims are hashed in the order given, so the same claims in another order give
                // another key. The Base64 SHA-256 digest keeps the key short whatever the number
                // of claims.
                var claimList = claims.Select(c => c.Type + "=" + c.Value).Csv();
                var bytesToHash = Encoding.UTF8.GetBytes(claimList);
                using (var sha256 = SHA256.Create())
                {
                    return Convert.ToBase64String(sha256.ComputeHash(bytesToHash));
                }
            }
        }

        internal static void ClearCache()
        {
            // Empties only the per-user cache; SDK clients stay.
            ClientCacheDictionary.Clear();
        }


        public Client GetSdkClient()
        {
            // A null publish identifier is stored under the empty string.
            string publishIdentifier = _options.GetPublishIdentifier() ?? string.Empty;
            if (SdkClientDictionary.ContainsKey(publishIdentifier))
            {
                return SdkClientDictionary[publishIdentifier];
            }

            var client = this.CreateClient();
            client.PublishIdentifier = publishIdentifier;

            // If another thread added a client for the same identifier first, that client is
            // returned and the one just built is dropped.
            if (!SdkClientDictionary.TryAdd(publishIdentifier, client))
            {
                SdkClientDictionary.TryGetValue(publishIdentifier, out client);
            }
            return client;
        }
    }
}
