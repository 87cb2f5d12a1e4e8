/*
 * Asynchronous role operations: listing, creating, deleting and reading roles by id, listing a
 * role's members as strings, and adding one user to, or removing one user from, several roles at
 * once.
 */
using QuasaRo.Web.Security.Identity;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuasaRo.Web.Security
{
    public interface ILocalRoleManager
    {
        Task<IList<ILocalRole>> GetAllRolesAsync();
        Task RemoveUserFromRolesAsync(string userId, string[] roleIds);
        Task AddUserToRolesAsync(string userId, string[] roleIds);
        Task CreateRoleAsync(string name);
        Task DeleteRoleAsync(string roleId);
        Task<ILocalRole> GetRoleAsync(string roleId);
        Task<string[]> GetMembersInRoleAsync(string roleId);
    }
}
