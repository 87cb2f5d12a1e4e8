/*
 * Client-side IGlobalRoleIdentityService whose members each call the inherited Post under their
 * nameof name and return its result as the declared type.
 */
using QuasaRo.Client.Configuration;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using System.Collections.Generic;
using Microsoft.Extensions.Options;
using QuasaRo.Client.Authentication;

namespace QuasaRo.Client.Rest
{
    class GlobalRoleIdentityServiceClientProxy : ServiceClientProxyBase, IGlobalRoleIdentityService
    {
        public GlobalRoleIdentityServiceClientProxy(QuasaRoClientOptions options, IAuthTokenUtil authUtil) : base(options, authUtil)
        {
        }

        public IList<GlobalRoleIdentity> Find(GlobalRoleIdentityQuery query)
        => Post<IList<GlobalRoleIdentity>>(nameof(IGlobalRoleIdentityService.Find), query);

        public GlobalRoleIdentity Store(GlobalRoleIdentity identity)
        => Post<GlobalRoleIdentity>(nameof(IGlobalRoleIdentityService.Store), identity);

        /// <summary>
        /// The GlobalRoles value is sent as the payload and the bool answer comes back from
        /// Post&lt;bool&gt;; this class does no role check itself.
        /// </summary>
        public bool IsUserInRole(GlobalRoles roles)
        => Post<bool>(nameof(IGlobalRoleIdentityService.IsUserInRole), roles);

        /// <summary>
        /// No input is needed, so null is sent and the result is read as GlobalRoles.
        /// </summary>
        public GlobalRoles GetRolesForCurrentUser()
        => Post<GlobalRoles>(nameof(IGlobalRoleIdentityService.GetRolesForCurrentUser), null);
    }
}
