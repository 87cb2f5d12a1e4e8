/*
 * Loosens MvcAuthorizeAttribute for setup pages. Access is granted if the base check passes (host
 * management is required only when a server is configured), if setup is enabled for non-admins, or
 * while the database reports that setup is not yet completed.
 */
using System.Web;
using QuasaRo.Common.Data;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.Common.Security;

namespace QuasaRo.UI.Mvc.Filters
{
  public class SetupMvcAuthorizeAttribute : MvcAuthorizeAttribute
  {
    public SetupMvcAuthorizeAttribute()
      : base(true)
    {

    }

    protected override bool AuthorizeCore(HttpContextBase httpContext)
    {
      if(base.AuthorizeCore(httpContext))
      {
        return true;
      }

      if(ApplicationSettings.Instance.SetupEnabledForNonAdmins)
      {
        return true;
      }

      var verifySetup = Common.Lib.StructureMap.IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>();
      if(!verifySetup.SetupCompleted)
      {
        return true;
      }

      return false;
    }
  }
}
