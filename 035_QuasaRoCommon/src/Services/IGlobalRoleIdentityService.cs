using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;

namespace QuasaRo.Common.Services
{
    /// <summary>
    /// The roles supported by QuasaRo
    /// </summary>
    public interface IGlobalRoleIdentityService : IService
    {
        /// <summary>
        /// Returns the role identities that match the query.
        /// </summary>
        IList<GlobalRoleIdentity> Find(GlobalRoleIdentityQuery query);

        /// <summary>
        /// Stores a GlobalRoleIdentity
        /// </summary>
        /// <param name="identity">The GlobalRoleIdentity to store</param>
        /// <returns>The stored GlobalRoleIdentity</returns>
        GlobalRoleIdentity Store(GlobalRoleIdentity identity);

        /// <summary>
        /// Checks if the current user is within one or more roles
        /// </summary>
        /// <param name="roles">one or more roles, specified with flags</param>
        /// <returns>true if the current user is within any of the supplied roles, false otherwise</returns>
        bool IsUserInRole(GlobalRoles roles);

        /// <summary>
        /// Returns the roles of the current user
        /// </summary>
        /// <returns>The combined roles of the current user</returns>
        GlobalRoles GetRolesForCurrentUser();
    }
}
