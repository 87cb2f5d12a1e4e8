/*
 * Wraps an IIdentityRepository so the group list and each page of all users go through the base
 * class's Cache with a ten-second expiry, while email and name searches pass straight to the
 * wrapped repository.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Directory;
using System.Web.Caching;
using IVI=QuasaRo.Common.Data.Identity;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public class IdentityCachedRepository : CachedRepositoryBase<IIdentityRepository>, IIdentityRepository
    {
        /// <summary>
        /// Wraps a new IdentityRepository by default.
        /// </summary>
        public IdentityCachedRepository(): base(new IdentityRepository())
        {
        }

        internal IdentityCachedRepository(IIdentityRepository identityRepository): base(identityRepository)
        {
        }

        public List<IVI> GetGroups()
        {
            // One fixed key is enough because GetGroups takes no arguments.
            return Cache.GetOrCreate("GetGroups", Repository.GetGroups, null, DateTime.Now.AddSeconds(10), null, System.Web.Caching.CacheItemPriority.Normal, null);
        }

        public List<IVI> FindUsersByEmail(string searchString, int pageIndex, int pageSize)
        {
            return Repository.FindUsersByEmail(searchString, pageIndex, pageSize);
        }

        public List<IVI> FindUsersByName(string searchString, int pageIndex, int pageSize)
        {
            return Repository.FindUsersByName(searchString, pageIndex, pageSize);
        }

        public List<IVI> GetAllUsers(int pageIndex, int pageSize)
        {
            // The page index and size go into the key so each page has its own entry, e.g. page 2
            // of size 50 gives "GetAllUsers:2:50".
            string keyName = "GetAllUsers:" + pageIndex + ":" + pageSize;
            return Cache.GetOrCreate(keyName, () => Repository.GetAllUsers(pageIndex, pageSize), null, DateTime.Now.AddSeconds(10), null, System.Web.Caching.CacheItemPriority.Normal, null);
        }

    }
}
