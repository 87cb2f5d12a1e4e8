using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;

namespace QuasaRo.Core.Service
{
    /// <summary>
    /// The obsolete identity service: an identity is a global role assignment with an empty claim
    /// type (matched against the user's identities; the key column holds no null), so every call
    /// goes to the global role identity service.
    /// </summary>
    [Obsolete("Use GlobalRoleIdentityService instead")]
    internal class IdentityService : ServiceBase, IInnerIdentityService
    {
        public IdentityService(IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory)
            : base(serviceContext, serviceFactory, repositoryFactory)
        {
        }

        public virtual IList<Identity> Find(IdentityQuery query)
        {
            var filter = query?.Filter ?? new IdentityFilter();
            var globalRoleQuery = new GlobalRoleIdentityQuery
            {
                Filter = new GlobalRoleIdentityFilter
                {
                    ClaimType = string.Empty,
                    ClaimValue = filter.Name,
                    Roles = filter.Roles
                }
            };
            if (filter.PageSize > 0)
            {
                globalRoleQuery.Filter.Skip = filter.PageIndex * filter.PageSize;
                globalRoleQuery.Filter.Take = filter.PageSize;
            }
            IEnumerable<GlobalRoleIdentity> identities = GlobalRoleIdentityService.Find(globalRoleQuery)
                .Where(i => string.IsNullOrEmpty(i.ClaimType));
            if (!string.IsNullOrEmpty(filter.SearchString))
            {
                identities = identities.Where(i => i.ClaimValue != null && i.ClaimValue.IndexOf(filter.SearchString, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            return identities.Select(i => new Identity(i.ClaimValue) { Roles = i.Roles }).ToList();
        }

        public virtual Identity Store(Identity identity)
        {
            if (identity == null)
            {
                throw new ArgumentNullException("identity");
            }
            GlobalRoleIdentityService.Store(new GlobalRoleIdentity(string.Empty, identity.Name, identity.Roles));
            return identity;
        }

        public virtual bool IsUserInRole(GlobalRoles roles)
        {
            return GlobalRoleIdentityService.IsUserInRole(roles);
        }

        public virtual bool IsUserInRole(User user, GlobalRoles role)
        {
            return GlobalRoleIdentityService.IsUserInRole(user, role);
        }

        public virtual GlobalRoles GetRolesForCurrentUser()
        {
            return GlobalRoleIdentityService.GetRolesForCurrentUser();
        }
    }
}
