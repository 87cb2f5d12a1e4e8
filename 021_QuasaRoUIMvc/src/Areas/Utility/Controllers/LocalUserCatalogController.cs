/*
 * Base class for user and role administration pages that work only when the application owns its
 * user catalog; otherwise every action is replaced by the UserRoleAdminExternal view.
 */
using System.Web.Mvc;
using QuasaRo.UI.Mvc.Util;
using QuasaRo.Web.Security;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
  public abstract class LocalUserCatalogController : UtilityController
  {
    //if not local user catalog then show view UserCatalog/UserRoleAdminExternal
    protected override void OnActionExecuting(ActionExecutingContext filterContext)
    {
      // Setting filterContext.Result cancels the action, and returning early skips the base
      // handler.
      if (!SecurityUtil.UserOwnsCatalog)
      {
        filterContext.Result = View("UserRoleAdminExternal");
        return;
      }

      base.OnActionExecuting(filterContext);
    }

    protected ILocalUserManager UserManager => LocalSecurityManager.GetUserManager(HttpContext);

    protected ILocalRoleManager RoleManager => LocalSecurityManager.GetRoleManager(HttpContext);

    /// <summary>
    /// The as cast gives null when the configured security manager is not an ILocalSecurityManager;
    /// UserManager and RoleManager go through it on every access.
    /// </summary>
    protected ILocalSecurityManager LocalSecurityManager => SecurityManagerFactory.Instance.SecurityManager as ILocalSecurityManager;
  }
}
