/*
 * Maps an IPrincipal to the identity strings used for its user and for its roles.
 */
using System.Collections.Generic;
using System.Security.Principal;

namespace QuasaRo.Common.Security
{
    public interface IClientSecurityManager
    {
        IEnumerable<string> GetRoleIdentities(IPrincipal principal);

        string GetUserIdentity(IPrincipal principal);
    }
}
