using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using System.Collections.Generic;

namespace QuasaRo.Client.Rest
{
    /// <summary>
    /// Each member hands Post a fixed lowercase name and its one argument, or null when it takes
    /// none.
    /// </summary>
    internal class IdentityServiceClientProxy : ServiceClientProxyBase, IIdentityService
    {
        public IdentityServiceClientProxy(QuasaRoClientOptions options, IvOAuthTokenUtil authUtil) : base(options, authUtil)
        {
        }

        public IList<Identity> Find(IdentityQuery query)
        {
            return Post<IList<Identity>>("find", query);
        }

        public Identity Store(Identity identity)
        {
            return Post<Identity>("store", identity);
        }

        /// <summary>
        /// The role check is not made here; roles is passed on and Post's bool result is returned.
        /// </summary>
        public bool IsUserInRole(GlobalRoles roles)
        {
            return Post<bool>("isuserinrole", roles);
        }

        public GlobalRoles GetRolesForCurrentUser()
        {
            return Post<GlobalRoles>("getrolesforcurrentuser", null);
        }
    }
}
