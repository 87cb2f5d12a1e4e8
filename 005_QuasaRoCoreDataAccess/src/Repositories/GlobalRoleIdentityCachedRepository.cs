/*
 * Wraps an IGlobalRoleIdentityRepository so that each write raises a cache notification after the
 * inner call. CreateOrUpdate reports an Update event, and all three delete methods report a Delete
 * event. Reads pass straight to the wrapped repository without caching here.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal class GlobalRoleIdentityCachedRepository : IvCachedRepositoryBase<IGlobalRoleIdentityRepository>, IGlobalRoleIdentityRepository
    {
        public GlobalRoleIdentityCachedRepository(IGlobalRoleIdentityRepository globalRoleIdentityRepository)
            : base(globalRoleIdentityRepository)
        {
        }

        public virtual void CreateOrUpdate(DbGlobalRoleIdentity globalRoleIdentity)
        {
            Repository.CreateOrUpdate(globalRoleIdentity);
            // The notification follows the write, so a write that throws raises no event.
            NotifyCacheChange(CacheEventType.Update);
        }

        public virtual void Delete(string claimType, string claimValue)
        {
            Repository.Delete(claimType, claimValue);
            NotifyCacheChange(CacheEventType.Delete);
        }

        public virtual void DeleteAll()
        {
            Repository.DeleteAll();
            NotifyCacheChange(CacheEventType.Delete);
        }

        public virtual void DeleteAll(GlobalRoles role)
        {
            Repository.DeleteAll(role);
            NotifyCacheChange(CacheEventType.Delete);
        }

        /// <summary>
        /// Reads are not cached in this class; every call reaches the wrapped repository.
        /// </summary>
        public virtual DbGlobalRoleIdentity FindByKey(string claimType, string claimValue)
        {
            return Repository.FindByKey(claimType, claimValue);
        }

        public virtual List<DbGlobalRoleIdentity> FindByRole(GlobalRoles role)
        {
            return Repository.FindByRole(role);
        }

        public virtual IList<DbGlobalRoleIdentity> GetAll()
        {
            return Repository.GetAll();
        }
    }
}
