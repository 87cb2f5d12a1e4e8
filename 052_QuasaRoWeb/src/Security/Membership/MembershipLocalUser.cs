/*
 * Wraps a System.Web MembershipUser as an ILocalUser, copying its fields at construction and
 * reading the user's roles from RolesCache once, so later role changes are not seen by an existing
 * instance.
 */
using System.Collections.Generic;
using QuasaRo.Core.Common.Web.Security;

namespace QuasaRo.Web.Security.Membership
{
  public class MembershipLocalUser : ILocalUser
  {
    private readonly string[] _roles;
    public string Id { get; set; }
    public string UserName { get; set; }
    public string Email { get; set; }
    public bool IsApproved { get; }
    public bool IsLockedOut { get; }

    public IList<LoginInfo> Logins
    {
      get
      {
        return null;
      }
    }

    public MembershipLocalUser(System.Web.Security.MembershipUser user)
    {
      // The provider key, e.g. the Guid set in CreateUserAsync, becomes the id; a user without a
      // key falls back to the user name.
      Id = user.ProviderUserKey?.ToString() ?? user.UserName;
      UserName = user.UserName;
      Email = user.Email;
      IsApproved = user.IsApproved;
      IsLockedOut = user.IsLockedOut;

      _roles = RolesCache.GetRolesForUser(user.UserName);
    }

    public bool HasPassword()
    {
      return true;
    }

    public IList<string> GetRoleIds()
    {
      return _roles;
    }
  }
}
