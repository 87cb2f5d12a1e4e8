using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Global roles of identities, one row per claim type and value; GlobalRoleId holds the role
    /// flags.
    /// </summary>
    internal class GlobalRoleIdentityRepository : IvRepositoryBase, IGlobalRoleIdentityRepository
    {
        public virtual void CreateOrUpdate(DbGlobalRoleIdentity globalRoleIdentity)
        {
            using (var ctx = CreateContext())
            {
                var existing = ctx.GlobalRoleIdentities.Find(globalRoleIdentity.ClaimType, globalRoleIdentity.ClaimValue);
                if (existing == null)
                {
                    ctx.GlobalRoleIdentities.Add(globalRoleIdentity);
                }
                else
                {
                    existing.GlobalRoleId = globalRoleIdentity.GlobalRoleId;
                    existing.DisplayName = globalRoleIdentity.DisplayName;
                }
                ctx.SaveChanges();
            }
        }

        public virtual void Delete(string claimType, string claimValue)
        {
            using (var ctx = CreateContext())
            {
                var existing = ctx.GlobalRoleIdentities.Find(claimType, claimValue);
                if (existing == null)
                    return;
                ctx.GlobalRoleIdentities.Remove(existing);
                ctx.SaveChanges();
            }
        }

        public virtual void DeleteAll()
        {
            using (var ctx = CreateContext())
            {
                ctx.GlobalRoleIdentities.RemoveRange(ctx.GlobalRoleIdentities);
                ctx.SaveChanges();
            }
        }

        /// <summary>
        /// Removes the identities holding any of the given role flags.
        /// </summary>
        public virtual void DeleteAll(GlobalRoles role)
        {
            var roleId = (int)role;
            using (var ctx = CreateContext())
            {
                ctx.GlobalRoleIdentities.RemoveRange(ctx.GlobalRoleIdentities.Where(g => (g.GlobalRoleId & roleId) != 0));
                ctx.SaveChanges();
            }
        }

        public virtual DbGlobalRoleIdentity FindByKey(string claimType, string claimValue)
        {
            using (var ctx = CreateContext())
            {
                return ctx.GlobalRoleIdentities.Find(claimType, claimValue);
            }
        }

        /// <summary>
        /// Identities holding any of the given role flags; None returns them all.
        /// </summary>
        public virtual List<DbGlobalRoleIdentity> FindByRole(GlobalRoles role)
        {
            var roleId = (int)role;
            using (var ctx = CreateContext())
            {
                var query = ctx.GlobalRoleIdentities.AsQueryable();
                if (roleId != 0)
                    query = query.Where(g => (g.GlobalRoleId & roleId) != 0);
                return query.ToList();
            }
        }

        public virtual IList<DbGlobalRoleIdentity> GetAll()
        {
            using (var ctx = CreateContext())
            {
                return ctx.GlobalRoleIdentities.ToList();
            }
        }
    }
}
