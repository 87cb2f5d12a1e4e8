/*
 * View models for local user and role administration. Role implements ILocalRole, and
 * UserViewModel offers ILocalRole entries as AvailableGroups for a User.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using QuasaRo.Web.Security;

namespace QuasaRo.UI.Mvc.Areas.Utility.Models
{
  public class Role : ILocalRole
  {
    public string Id { get; set; }

    [Required]
    public string Name { get; set; }
  }


  public class RolesViewModel
  {
    /// <summary>
    /// Roles holds one page of roles, and TotalRecords, Page and PageSize let the view work out the
    /// paging.
    /// </summary>
    public IList<Role> Roles;
    public int TotalRecords { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
  }

  public class RoleViewModel
  {
    public Role Role { get; set; }
  }

  public class User
  {
    public string Username { get; set; }

    /// <summary>
    /// Holds role ids, shown under the label Roles.
    /// </summary>
    [DisplayName("Roles")]
    public IList<string> RoleIds { get; set; }

    public string Id { get; set; }
    public string Password { get; set; }
    public string RepeatPassword { get; set; }

    public string Email { get; set; }

    public bool IsLockedOut { get; set; }

    public bool IsApproved { get; set; }

    public IList<LoginInfo> Logins { get; set; }
  }

  public class UsersViewModel
  {
    public IList<User> Users { get; set; }
  }

  public class UserViewModel
  {
    public User User { get; set; }

    public IList<ILocalRole> AvailableGroups { get; set; }
  }
}
