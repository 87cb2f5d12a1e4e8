/*
 * Extends IGlobalRoleIdentityService and IServiceBase with a check of whether a user holds a given
 * GlobalRoles value.
 */
using QuasaRo.Common.Services;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Service
{
    public interface IInnerGlobalRoleIdentityService : IGlobalRoleIdentityService, IServiceBase
    {
        bool IsUserInRole(IUser user, GlobalRoles role);
    }
}
