/*
 * Web API authorization filter that first requires the base authorization check to pass, then
 * applies host-management and global-role rules to IvSecurity.CurrentUser. Host-management users
 * pass every check. Otherwise a required host-management flag denies access, and a set minimum
 * role must be fully held unless the user is an Administrator.
 */
using System;
using System.Web.Http;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Security;
using QuasaRo.Core.Configuration;
using System.Web.Http.Controllers;

namespace QuasaRo.UI.Mvc.Filters
{
  [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Method, AllowMultiple = true)]
  public class ApiAuthorizeAttribute : System.Web.Http.AuthorizeAttribute
  {
    public GlobalRoles MinimumRole
    {
      get;
      set;
    }

    public bool RequireHostManagement
    {
      get;
      set;
    }

    public bool AllowNotApprovedUsers
    {
      get;
      set;
    }

    public ApiAuthorizeAttribute()
        : this(GlobalRoles.None)
    {
    }

    /// <summary>
    /// Host management is only required when a host management server is configured; with a blank
    /// setting the flag stays false and nothing extra is demanded.
    /// </summary>
    public ApiAuthorizeAttribute(bool requireHostManagement)
    {
      //requires a server!
      this.RequireHostManagement = requireHostManagement && !string.IsNullOrWhiteSpace(ApplicationSettings.Instance.HostManagementServer);
    }

    public ApiAuthorizeAttribute(GlobalRoles minimumRole)
    {
      this.MinimumRole = minimumRole;
    }

    protected override bool IsAuthorized(HttpActionContext httpContext)
    {
      if(!base.IsAuthorized(httpContext))
      {
          return false;
      }

      if(IvSecurity.CurrentUser.IsHostManagement)
      {
        return true;
      }
      else if(RequireHostManagement)
      {
        return false;
      }

      if(MinimumRole == GlobalRoles.None)
      {
        return true;
      }

      if((IvSecurity.CurrentUser.GlobalRoles & GlobalRoles.Administrator) == GlobalRoles.Administrator)
      {
        return true;
      }

      // Every flag in MinimumRole must be present, so a minimum made of two flags fails when the
      // user holds only one of them.
      return (IvSecurity.CurrentUser.GlobalRoles & this.MinimumRole) == this.MinimumRole;
    }
  }
}
