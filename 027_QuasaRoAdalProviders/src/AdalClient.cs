using QuasaRo.Common.Data.Caching;
using QuasaRo.Core;
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuasaRo.Adal.Providers
{
    /// <summary>
    /// Microsoft Graph lookups for users, groups and app roles. Each result is cached under its own
    /// key for Config.CacheTimeout.
    /// </summary>
    public class AdalClient: IAdalClient
    {
        private readonly CoreCacheHelper _cache;

        /// <summary>
        /// Config about the client
        /// </summary>
        public AdalConfigHelper Config { get; }

        /// <summary>
        /// Creates a new instance of the azure ad graph client
        /// </summary>
        /// <param name="configHelper">The config</param>
        public AdalClient(AdalConfigHelper configHelper)
        {
            Config = configHelper;
            _cache = new CoreCacheHelper(this.GetType(), CacheType.MediumAbsolute, false);
        }

        /// <summary>
        /// Encode a string to be used in filter behind MicrosoftGraph, single quotes are doubled
        /// https://docs.microsoft.com/en-us/azure/active-directory/develop/active-directory-graph-odata-using-dotnet#create-a-directory-object
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EncodeODataString(string value)
        {
            // Null or whitespace is returned as it is. For example, O'Brien becomes O''Brien.
            if (String.IsNullOrWhiteSpace(value)) return value;
            return value.Replace("'", "''");
        }

        public void ClearCache()
        {
            // An empty prefix matches every key, so all entries of this client's cache are
            // dropped.
            _cache.RemoveStartsWith(string.Empty);
        }

        /// <summary>
        /// Fetch a list of all available groups 
        /// </summary>
        /// <returns>The groups in the tenant</returns>
        public IList<Group> GetAllGroups()
        {
            // The sync wrappers block until the async call finishes. Graph failures surface as
            // AggregateException.
            using (var task = GetAllGroupsAsync())
                return task.Result;
        }
        
        /// <summary>
        /// Fetch a list of all available groups 
        /// </summary>
        /// <returns>The groups in the tenant</returns>
        public async Task<IList<Group>> GetAllGroupsAsync()
        {
            // All pages are collected before caching, so the cached list holds the whole tenant.
            return await _cache.GetOrCreateAbsoluteCacheAsync("GetAllGroups", Config.CacheTimeout, async () =>
            {
                var page = await Config.GetClient().Groups.Request().GetAsync().ConfigureAwait(false);
                var groups = new List<Group>();
                await GetAll(groups, page).ConfigureAwait(false);
                return groups;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Find user objects with display name matching the input variable
        /// </summary>
        /// <param name="usernameToMatch">The user's name to search for</param>
        /// <returns>Matching users</returns>
        public IList<User> FindMatchingUsers(string usernameToMatch)
        {
            using (var task = FindMatchingUsersAsync(usernameToMatch))
                return task.Result;
        }

        /// <summary>
        /// Find user objects with display name matching the input variable
        /// </summary>
        /// <param name="usernameToMatch">The user's name to search for</param>
        /// <returns>Matching users</returns>
        public async Task<IList<User>> FindMatchingUsersAsync(string usernameToMatch)
        {
            var users = new List<User>();
            // Blank input returns an empty list with no call and no cache entry.
            if (string.IsNullOrWhiteSpace(usernameToMatch))
                return users;
            // Lowercasing comes before the key, so "Anna" and "anna" share one cache entry. The
            // filter is also sent in lowercase.
            usernameToMatch = usernameToMatch.ToLower();
            return await _cache.GetOrCreateAbsoluteCacheAsync("FindMatchingUsers" + usernameToMatch, Config.CacheTimeout,
                async () =>
                {
                    var client = Config.GetClient();
                    bool startsWith = false;
                    // A trailing "*" asks for a prefix match. For example, "ann*" gives
                    // startsWith(DisplayName,'ann') and "ann" gives DisplayName eq 'ann'.
                    if (usernameToMatch.EndsWith("*"))
                    {
                        startsWith = true;
                        usernameToMatch = usernameToMatch.TrimEnd('*');
                    }
                    string filter = null;
                    // Input made only of "*" leaves the filter null.
                    if (!string.IsNullOrWhiteSpace(usernameToMatch))
                        filter = startsWith ? "startsWith(DisplayName,'" + EncodeODataString(usernameToMatch) + "')" : "DisplayName eq '" + EncodeODataString(usernameToMatch) + "'";
                    // GetAll follows NextPageRequest until it is null, so every page is gathered.
                    var page = await client.Users.Request().Filter(filter).GetAsync().ConfigureAwait(false);
                    await GetAll(users, page).ConfigureAwait(false);
                    return users;
                }).ConfigureAwait(false);
        }

        /// <summary>
        /// Find groups with displayname starting with the string
        /// </summary>
        /// <param name="searchString">The name to find</param>
        /// <returns>The groups</returns>
        public IList<Group> FindMatchingGroups(string searchString)
        {
            using (var task = FindMatchingGroupsAsync(searchString))
                return task.Result;
        }

        /// <summary>
        /// Find groups with displayname starting with the string
        /// </summary>
        /// <param name="searchString">The name to find</param>
        /// <returns>The groups</returns>
        public async Task<IList<Group>> FindMatchingGroupsAsync(string searchString)
        {
            var groups = new List<Group>();
            if (string.IsNullOrWhiteSpace(searchString))
                return groups;
            searchString = searchString.ToLower();
            return await _cache.GetOrCreateAbsoluteCacheAsync("FindMatchingGroups" + searchString, Config.CacheTimeout,
                async () =>
                {
                    var client = Config.GetClient();
                    bool startsWith = false;
                    // This uses the same "*" rule and lowercasing as the user search.
                    if (searchString.EndsWith("*"))
                    {
                        startsWith = true;
                        searchString = searchString.TrimEnd('*');
                    }
                    string filter = null;
                    if (!string.IsNullOrWhiteSpace(searchString))
                        filter = startsWith ? "startsWith(DisplayName,'" + EncodeODataString(searchString) + "')" : "DisplayName eq '" + EncodeODataString(searchString) + "'";
                    var page = await client.Groups.Request().Filter(filter).GetAsync().ConfigureAwait(false);
                    await GetAll(groups, page).ConfigureAwait(false);
                    return groups;
                }).ConfigureAwait(false);
        }

        public async Task<Application> GetApplicationAsync()
        {
            return await _cache.GetOrCreateAbsoluteCacheAsync("GetApplication", Config.CacheTimeout,
                async () =>
                {
                    var client = Config.GetClient();
                    // The registration is found by its client id. The first match, or null, is
                    // cached.
                    var filter = "AppId eq '" + Config.ClientId + "'";
                    var page = await client.Applications.Request().Filter(filter).GetAsync().ConfigureAwait(false);
                    return page.FirstOrDefault();
                }).ConfigureAwait(false);
            
        }

        /// <summary>
        /// Find app roles with DisplayName starting with the string
        /// </summary>
        /// <param name="searchString">The name to find</param>
        /// <returns>The roles</returns>
        public async Task<IList<AppRole>> FindMatchingAppRolesAsync(string searchString)
        {
            // Blank input returns an empty list without reaching the cache.
            if (string.IsNullOrWhiteSpace(searchString))
                return new List<AppRole>();
            searchString = searchString.ToLower();
            return await _cache.GetOrCreateAbsoluteCacheAsync("FindMatchingRoles" + searchString, Config.CacheTimeout,
                async () =>
                {
                    // Only trailing stars are removed. Roles are always matched by prefix, and
                    // both sides are lowercased. For example, "*" alone becomes an empty prefix
                    // and returns every role.
                    searchString = searchString.TrimEnd('*');
                    var app = await GetApplicationAsync().ConfigureAwait(false);
                    // When no application is found, an empty list is cached instead of null.
                    return app?.AppRoles.Where(r => r.DisplayName.ToLower().StartsWith(searchString)).ToList() ?? new List<AppRole>();
                }).ConfigureAwait(false);
        }

        /// <summary>
        /// Get all groups that a user is a member of
        /// </summary>
        /// <param name="objectId">The object id of the user to check</param>
        /// <returns>The list of groups</returns>
        public IList<Group> GetGroupsForUser(string objectId)
        {
            using (var task = GetGroupsForUserAsync(objectId))
                return task.Result;
        }

        public async Task<IList<Group>> GetGroupsForUserAsync(string objectId)
        {
            // A null id throws. An empty id is not rejected here.
            if (objectId == null)
                throw new ArgumentNullException(nameof(objectId));

            return await _cache.GetOrCreateAbsoluteCacheAsync("GetGroupsForUser" + objectId, Config.CacheTimeout,
                async () =>
                {
                    var client = Config.GetClient();
                    var groups = new List<DirectoryObject>();
                    var page = await client.Users[objectId].MemberOf.Request().GetAsync().ConfigureAwait(false);
                    await GetAll(groups, page).ConfigureAwait(false);
                    // MemberOf returns directory objects of several kinds. Only the groups are
                    // kept.
                    return groups.OfType<Group>().ToList();
                }).ConfigureAwait(false);
        }

        /// <summary>
        /// Pages are appended in the order they arrive. A failed next-page request throws out of
        /// the loop.
        /// </summary>
        private static async Task GetAll(List<DirectoryObject> list, IUserMemberOfCollectionWithReferencesPage collection)
        {
            while (true)
            {
                list.AddRange(collection);
                if (collection.NextPageRequest == null)
                    break;
                collection = await collection.NextPageRequest.GetAsync().ConfigureAwait(false);
            }
        }

        private static async Task GetAll(List<Group> list, IGraphServiceGroupsCollectionPage collection)
        {
            while (true)
            {
                list.AddRange(collection);
                if (collection.NextPageRequest == null)
                    break;
                collection = await collection.NextPageRequest.GetAsync().ConfigureAwait(false);
            }
        }

        private static async Task GetAll(List<User> list, IGraphServiceUsersCollectionPage collection)
        {
            while (true)
            {
                list.AddRange(collection);
                if (collection.NextPageRequest == null)
                    break;
                collection = await collection.NextPageRequest.GetAsync().ConfigureAwait(false);
            }
        }
    }
}
