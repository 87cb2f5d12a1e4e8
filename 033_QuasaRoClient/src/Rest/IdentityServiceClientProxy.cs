using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using System.Collections.Generic;

namespace QuasaRo.Client.Rest
{
    /// <summary>
    /// Each member hands Call a fixed lowercase name and its one argument, or null when it takes
    /// none.
    /// </summary>
    internal class IdentityServiceClientProxy : ServiceClientProxyBase, IIdentityService
    {
        public IdentityServiceClientProxy(ClientConfigurationSection configuration, IvOAuthTokenUtil authUtil) : base(configuration, authUtil)
        {
        }

        public IList<Identity> Find(IdentityQuery query)
        {
            return Call<IList<Identity>>("find", query);
        }

        public Identity Store(Identity identity)
        {
            return Call<Identity>("store", identity);
        }

        /// <summary>
        /// The role check is not made here; roles is passed on and Call's bool result is returned.
        /// </summary>
        public bool IsUserInRole(GlobalRoles roles)
        {
            return Call<bool>("isuserinrole", roles);
        }

        public GlobalRoles GetRolesForCurrentUser()
        {
            return Call<GlobalRoles>("getrolesforcurrentuser", null);
        }
    }
}
