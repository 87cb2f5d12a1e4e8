/*
 * Looks up client identities, whose key is a string, by username, matching the id without regard
 * to case by upper-casing both sides.
 */
using System;
using System.Linq;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal class ClientIdentityRepository : CrudRepositoryBase<DbClientIdentity, string>, IClientIdentityRepository
    {
        [Obsolete("Use IApplicationInstanceCache.GetDbClientIdentity instead")]
        public virtual DbClientIdentity GetByUsername(string username)
        {
            if (username == null)
            {
                throw new ArgumentNullException(nameof(username));
            }

            using (var context = CreateContext())
            {
                // Returns null when no id matches, and SingleOrDefault throws if two ids differ
                // only in case.
                return context.ClientIdentities.SingleOrDefault(c => String.Equals(c.Id.ToUpper(), username.ToUpper()));
            }
        }
    }
}
