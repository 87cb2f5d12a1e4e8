/*
 * Exposes ASP.NET Roles as local roles, using the role name as both id and name. Membership
 * changes first resolve the user through MembershipLocalUserManager to get the user name that
 * Roles needs, then invalidate that user's RolesCache entry so later role lookups see the change.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Security;
using QuasaRo.Core.Common.Web.Security;

namespace QuasaRo.Web.Security.Membership
{
  public class MembershipLocalRoleManager : ILocalRoleManager
  {
    private MembershipLocalUserManager UserManager { get; }

    public MembershipLocalRoleManager(MembershipLocalUserManager userManager)
    {
      UserManager = userManager;
    }

    public Task<IList<ILocalRole>> GetAllRolesAsync()
    {
      return Task.FromResult<IList<ILocalRole>>(Roles.GetAllRoles()
        .Select(name =>
        {
          ILocalRole role = new LocalRole(name, null);
          return role;
        }).ToList());
    }

    public Task RemoveUserFromRolesAsync(string userId, string[] roleIds)
    {
      // GetUserById throws when the id is unknown, so no role change happens for a missing user.
      var user = UserManager.GetUserById(userId);

      Roles.RemoveUserFromRoles(user.UserName, roleIds);
      RolesCache.InvalidateCache(user.UserName);

      return Task.CompletedTask;
    }

    public Task AddUserToRolesAsync(string userId, string[] roleIds)
    {
      var user = UserManager.GetUserById(userId);

      Roles.AddUserToRoles(user.UserName, roleIds);
      RolesCache.InvalidateCache(user.UserName);

      return Task.CompletedTask;
    }

    public Task CreateRoleAsync(string name)
    {
      Roles.CreateRole(name);
      return Task.CompletedTask;
    }

    public Task DeleteRoleAsync(string roleId)
    {
      // Passing false lets the role be deleted even if it still has members.
      Roles.DeleteRole(roleId, false);
      return Task.CompletedTask;
    }

    public Task<string[]> GetMembersInRoleAsync(string roleId)
    {
      return Task.FromResult(Roles.GetUsersInRole(roleId));
    }

    public Task<ILocalRole> GetRoleAsync(string roleId)
    {
      ILocalRole role = null;

      // Scans all role names for an exact, case-sensitive match; when none matches, the task holds
      // a null role.
      var roleName = Roles.GetAllRoles().FirstOrDefault(r => r == roleId);
      if (roleName != null)
      {
        role = new LocalRole(roleName, null);
      }

      return Task.FromResult(role);
    }
  }
}
