/*
 * Implements the local user manager on top of the configured System.Web Membership provider,
 * returning completed tasks around synchronous provider calls. Lookups by id go through
 * GetUserById, which turns a Guid-shaped id into a Guid key and throws when the user is missing;
 * MembershipLocalRoleManager uses it too. Create, password, email and approval changes catch
 * exceptions and report them in the result's Errors, while lookups, deletion and claim building
 * throw. Role names come from RolesCache, and claims built for OAuth logins include them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web.Configuration;
using QuasaRo.Common;
using QuasaRo.Core.Common.Web.Security;
using QuasaRo.Web.Properties;
using MembershipUser = System.Web.Security.MembershipUser;

namespace QuasaRo.Web.Security.Membership
{
  public class MembershipLocalUserManager : ILocalUserManager
  {
    /// <summary>
    /// The page index is passed straight to the Membership provider, which counts pages from zero;
    /// totalRecords is the number of all users, not of this page.
    /// </summary>
    public Task<DataPage<ILocalUser>> GetAllUsersAsync(int page, int pageSize)
    {
      int totalRecords;
      var users = System.Web.Security.Membership.Provider
        .GetAllUsers(page, pageSize, out totalRecords)
        .Cast<MembershipUser>()
        .Select(mu => (ILocalUser)new MembershipLocalUser(mu))
        .ToList();

      return Task.FromResult(new DataPage<ILocalUser>
      {
        Count = totalRecords,
        Items = users,
      });
    }

    /// <summary>
    /// An unknown id surfaces as a QuasaRoException from GetUserById, not as a null result.
    /// </summary>
    public Task<ILocalUser> GetUserByIdAsync(string id)
    {
      ILocalUser user = null;
      var membershipUser = GetUserById(id);
      if (membershipUser != null)
      {
        user = new MembershipLocalUser(membershipUser);
      }
      return Task.FromResult(user);
    }

    internal MembershipUser GetUserById(string id)
    {
      if (id == null)
      {
        throw new ArgumentNullException(nameof(id));
      }
      object providerUserKey = id;
      Guid guid;
      // A Guid-shaped id is passed as a Guid so that providers keyed by Guid can match it, while
      // any other string is passed as is; e.g. "3f2504e0-4f89-11d3-9a0c-0305e82c3301" becomes a
      // Guid and "bob" stays a string.
      if (Guid.TryParse(id, out guid))
      {
        providerUserKey = guid;
      }
      // Passing false means the lookup does not update the user's last-activity time.
      var user = System.Web.Security.Membership.Provider.GetUser(providerUserKey, false);
      if (user == null)
      {
        // We do this check since a user can change Guid between installations
        // via exporting users to Xml and then importing
        throw new QuasaRoException("Cannot find user with " + id);
      }

      return user;
    }

    public Task<ILocalUser> GetUserByUsernameAsync(string username, bool userIsOnline)
    {
      ILocalUser user = null;
      // userIsOnline is passed through; true also updates the user's last-activity time.
      var membershipUser = System.Web.Security.Membership.Provider.GetUser(username, userIsOnline);
      if (membershipUser != null)
      {
        user = new MembershipLocalUser(membershipUser);
      }
      return Task.FromResult(user);
    }

    public Task<IList<Claim>> ValidateUserAndGetClaimsAsync(ValidateUserAndGetClaimsRequest request)
    {
      if (request == null)
      {
        throw new ArgumentNullException(nameof(request));
      }

      if (string.IsNullOrEmpty(request.Username))
      {
        throw new ArgumentException("You need to supply a username");
      }

      // No password is checked here; the method only looks the user up and builds claims, throwing
      // for unknown or locked-out users.
      var user = System.Web.Security.Membership.Provider.GetUser(request.Username, false);
      if (user == null)
      {
        throw new ArgumentException("User with username " + request.Username + " was not found");
      }

      if (user.IsLockedOut)
      {
        throw new QuasaRoException("User is locked out");
      }

      IList<Claim> claims = new List<Claim>();

      // The isApproved claim is the one that the "Everyone" virtual group in VirtualGroupHelper
      // matches, so unapproved users fall outside that group.
      if (user.IsApproved)
      {
        // Right now only IsApproved, since that's a claim we use
        claims.Add(new Claim("http://schemas.quasaro.se/ws/2016/identity/claims/isApproved", "true"));
      }

      claims.Add(new Claim(System.Security.Claims.ClaimTypes.Name, user.UserName));
      // NameIdentifier follows the same rule as MembershipLocalUser.Id, provider key first and
      // user name otherwise, so the claim and the user id agree.
      claims.Add(new Claim(System.Security.Claims.ClaimTypes.NameIdentifier, user.ProviderUserKey?.ToString() ?? user.UserName));

      if (!string.IsNullOrEmpty(user.Email))
      {
        claims.Add(new Claim(System.Security.Claims.ClaimTypes.Email, user.Email));
      }

      // Role claims are added only for OAuth logins and only when Roles is enabled; other
      // authentication methods get only the name, id, email and approval claims.
      if (request.AuthenticationMethod == AuthenticationMethod.OAuth)
      {
        if (System.Web.Security.Roles.Enabled)
        {
          foreach (var roleName in RolesCache.GetRolesForUser(user.UserName))
          {
            claims.Add(new Claim(System.Security.Claims.ClaimTypes.Role, roleName));
          }
        }
      }

      return Task.FromResult(claims);
    }

    public Task<CreateUserResult> CreateUserAsync(string userName, string password, string email, bool? isApproved)
    {
      var r = new CreateUserResult
      {
        Succeeded = true
      };

      try
      {
        System.Web.Security.MembershipCreateStatus membershipCreateStatus;

        // A new Guid is generated as the provider user key, so the new user's id is that Guid's
        // text.
        var providerUserKey = Guid.NewGuid();

        // Null question and answer are passed, and isApproved defaults to true when not given.
        var membershipUser = System.Web.Security.Membership.Provider.CreateUser(
          userName, password, email, null, null, isApproved ?? true, providerUserKey, out membershipCreateStatus);

        if (membershipCreateStatus != System.Web.Security.MembershipCreateStatus.Success)
        {
          // A status other than Success, e.g. DuplicateUserName, becomes an exception whose
          // message is the status name, which the catch below puts into Errors.
          throw new QuasaRoException(membershipCreateStatus.ToString());
        }

        r.User = new MembershipLocalUser(membershipUser);
      }
      catch (Exception e)
      {
        r.Succeeded = false;
        r.Errors = new List<string> { e.Message };
      }
      return Task.FromResult(r);
    }

    public Task<bool> DeleteUserAsync(string userId)
    {
      var user = GetUserById(userId);

      // Passing true also deletes the user's related data, such as role memberships; an unknown id
      // throws from GetUserById instead of returning false.
      return Task.FromResult(System.Web.Security.Membership.Provider.DeleteUser(user.UserName, true));
    }

    public Task<ChangePasswordResult> ChangePasswordAsync(string userId, string oldPassword, string newPassword)
    {
      var r = new ChangePasswordResult
      {
        Succeeded = true
      };

      try
      {
        // The argument checks throw inside the try, so they end up as Errors in the result rather
        // than escaping.
        if (string.IsNullOrEmpty(userId))
        {
          throw new ArgumentNullException(nameof(userId));
        }
        if (oldPassword == null)
        {
          throw new ArgumentNullException(nameof(oldPassword));
        }
        if (newPassword == null)
        {
          throw new ArgumentNullException(nameof(newPassword));
        }

        var user = GetUserById(userId);

        // The provider returns false for a wrong old password, and that becomes an error message.
        if (!System.Web.Security.Membership.Provider.ChangePassword(user.UserName, oldPassword, newPassword))
        {
          throw new QuasaRoException("Failed to change password");
        }
      }
      catch (Exception e)
      {
        r.Succeeded = false;
        r.Errors = new List<string> { e.Message };
      }

      return Task.FromResult(r);
    }

    /// <summary>
    /// SetPasswordAsync is used when the user forgot their password and are allowed to change it
    /// It requires a security question when the user is created
    /// </summary>
    /// <returns></returns>
    public Task<ChangePasswordResult> SetPasswordAsync(string userId, string password)
    {
      var r = new ChangePasswordResult
      {
        Succeeded = true
      };

      try
      {
        var user = GetUserById(userId);

        // This requires the password answer to be set in the config file, not actually used...
        // But we do need the get resetPassword to work
        var resetPasword = user.ResetPassword();

        // The generated password serves as the old password, so the user ends up with the supplied
        // one without the previous password being known.
        if (!user.ChangePassword(resetPasword, password))
        {
          throw new QuasaRoException("Failed to change password");
        }
      }
      catch (Exception e)
      {
        r.Succeeded = false;
        r.Errors = new List<string> { e.Message };
      }

      return Task.FromResult(r);
    }

    public Task<ChangeEmailResult> ChangeEmailAsync(string userId, string email)
    {
      var r = new ChangeEmailResult
      {
        Succeeded = true
      };

      try
      {
        var user = GetUserById(userId);

        // The MembershipUser is changed only in memory until UpdateUser persists it.
        user.Email = email;
        System.Web.Security.Membership.Provider.UpdateUser(user);
      }
      catch (Exception e)
      {
        r.Succeeded = false;
        r.Errors = new List<string> { e.Message };
      }

      return Task.FromResult(r);
    }

    public async Task<ValidateUserResult> ValidateUserAsync(string username, string password)
    {
      // Login is refused with a form error when no authentication section is configured, or when
      // forms mode is set but forms authentication is not enabled.
      var authenticationSection = WebAuthenticationUtil.GetCurrentAuthenticationSection();
      if (authenticationSection == null)
      {
        throw new FormInputException(MembeshipSecurityManager.Login_Error_No_authentication_is_configured);
      }

      if (
        authenticationSection.Mode == AuthenticationMode.Forms &&
        !System.Web.Security.FormsAuthentication.IsEnabled)
      {
        throw new FormInputException(MembeshipSecurityManager.Login_Error_Forms_authentication_is_not_enabled);
      }

      // The user is loaded only after ValidateUser fails, to turn the failure into a more specific
      // reason: locked out is checked before not approved, and an unknown user name gives
      // LoginFailed.
      if (System.Web.Security.Membership.Provider.ValidateUser(username, password))
      {
        return ValidateUserResult.Ok;
      }

      // If validate did not work, check if account is banned
      var user = await GetUserByUsernameAsync(username, false);
      if (user != null)
      {
        if (user.IsLockedOut)
        {
          return ValidateUserResult.AccountLockedOut;
        }

        if (!user.IsApproved)
        {
          return ValidateUserResult.AccountIsNotApproved;
        }
      }

      return ValidateUserResult.LoginFailed;
    }

    /// <summary>
    /// The task holds null, not an empty list, when Roles is disabled.
    /// </summary>
    public Task<IList<string>> GetRolesForUserAsync(string username)
    {
      IList<string> roles = null;

      if (System.Web.Security.Roles.Enabled)
      {
        roles = RolesCache.GetRolesForUser(username);
      }

      return Task.FromResult(roles);
    }

    public Task<LocalIdentityResult> SetLockedOutAsync(string userId, bool userIsLockedOut)
    {
      // Only unlocking is supported; a request to lock throws NotSupportedException before any
      // lookup.
      if (userIsLockedOut)
      {
        throw new NotSupportedException("Lock user is not supported");
      }
      var membershipUser = GetUserById(userId);
      if (membershipUser == null)
      {
        throw new QuasaRoException("Cannot find user with id " + userId);
      }
      membershipUser.UnlockUser();
      return Task.FromResult(new LocalIdentityResult { Succeeded = true });
    }

    public Task<LocalIdentityResult> SetIsApprovedAsync(string userId, bool userIsApproved)
    {
      var r = new LocalIdentityResult
      {
        Succeeded = true
      };

      try
      {
        var user = GetUserById(userId);

        user.IsApproved = userIsApproved;
        System.Web.Security.Membership.Provider.UpdateUser(user);
      }
      catch (Exception e)
      {
        r.Succeeded = false;
        r.Errors = new List<string> { e.Message };
      }

      return Task.FromResult(r);
    }


    /// <summary>
    /// The task holds null rather than an empty list, matching MembershipLocalUser.Logins.
    /// </summary>
    public Task<IList<Microsoft.AspNet.Identity.UserLoginInfo>> GetLoginsAsync(string userId)
    {
      return Task.FromResult<IList<Microsoft.AspNet.Identity.UserLoginInfo>>(null);
    }

    public Task<LocalIdentityResult> RemoveLoginAsync(string userId, Microsoft.AspNet.Identity.UserLoginInfo loginInfo)
    {
      throw new NotImplementedException();
    }
  }
}
