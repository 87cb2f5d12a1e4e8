/*
 * MVC authorization filter that adds approval, host-management and global-role rules on top of the
 * base check, and on failure redirects to a page chosen by the reason. AuthorizeCore decides
 * access from IvSecurity.CurrentUser. HandleUnauthorizedRequest then picks the host-management
 * auth page, the waiting-for-approval page or the forms login URL, appends the current path as
 * ReturnUrl, and otherwise falls back to the base behaviour.
 */
using System.Web;
using System.Web.Mvc;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Collections;
using QuasaRo.Web;
using QuasaRo.Core.Configuration;
using System;
using QuasaRo.Core.Common.Security;

namespace QuasaRo.UI.Mvc.Filters
{
  [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Method, AllowMultiple = true)]
  public class MvcAuthorizeAttribute : AuthorizeAttribute
  {
    private bool _formsLoginUrlChecked;
    private string _formsLoginUrl;

    private string FormsLoginUrl
    {
      get
      {
        // The login URL is looked up once per attribute instance; a null result is cached too, so
        // the flag rather than the value marks the lookup as done.
        if(!_formsLoginUrlChecked)
        {
          _formsLoginUrl = WebAuthenticationUtil.GetFormsAuthenticationLoginUrlIfFormsIsEnabled();
          _formsLoginUrlChecked = true;
        }
        return _formsLoginUrl;
      }
    }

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

    public MvcAuthorizeAttribute()
        : this(GlobalRoles.None)
    {
    }

    public MvcAuthorizeAttribute(bool requireHostManagement)
    {
      //requires a server!
      this.RequireHostManagement = requireHostManagement && !string.IsNullOrWhiteSpace(ApplicationSettings.Instance.HostManagementServer);
    }

    public MvcAuthorizeAttribute(GlobalRoles minimumRole)
    {
      this.MinimumRole = minimumRole;
    }

    protected override bool AuthorizeCore(HttpContextBase httpContext)
    {
      if(!base.AuthorizeCore(httpContext))
      {
        return false;
      }

      if(IvSecurity.CurrentUser.IsHostManagement)
      {
        return true;
      }

      // Unapproved users are refused here unless the attribute allows them; host-management users
      // were already let through above.
      if(!AllowNotApprovedUsers && !IvSecurity.CurrentUser.IsApproved)
      {
        return false;
      }

      // Only non-host-management users reach this point, so requiring host management always
      // denies here.
      if(RequireHostManagement)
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

      return (IvSecurity.CurrentUser.GlobalRoles & this.MinimumRole) == this.MinimumRole;
    }

    protected override void HandleUnauthorizedRequest(AuthorizationContext filterContext)
    {
      string loginUrl = null;
      if(RequireHostManagement)
      {
        loginUrl = "account/hostingManagementAuth";
      }
      else
      {
        if(IvSecurity.CurrentUser?.IsAuthenticated == true && !AllowNotApprovedUsers)
        {
          if(IvSecurity.CurrentUser?.IsApproved == false)
          {
            loginUrl = "account/waitingForApproval";
          }
        }

        if(loginUrl == null)
        {
          if(this.FormsLoginUrl != null)
          {
            loginUrl = this.FormsLoginUrl;
          }
        }
      }

      // A URL that already starts with '/' goes to the base handler without a redirect. A relative
      // one gets a leading '/' and a ReturnUrl, so "account/waitingForApproval" becomes
      // "/account/waitingForApproval" followed by a ReturnUrl query holding the current path and
      // query.
      if(loginUrl != null && !loginUrl.StartsWith("/"))
      {
        loginUrl = "/" + loginUrl;
        var query = new System.Collections.Specialized.NameValueCollection();
        var currentUrl = filterContext.HttpContext.Request.Url;
        if(currentUrl != null)
        {
          query.Add("ReturnUrl", currentUrl.PathAndQuery);
        }
        string queryString = query.Count > 0 ? "?" + query.ToQuery() : string.Empty;

        filterContext.Result = new RedirectResult(loginUrl + queryString);
      }
      else
      {
        base.HandleUnauthorizedRequest(filterContext);
      }
    }
  }
}
