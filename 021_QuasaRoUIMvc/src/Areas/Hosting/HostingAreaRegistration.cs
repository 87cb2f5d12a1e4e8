/*
 * Registers the Hosting area with one route. Any hosting/{controller}/{action}/{id} path defaults
 * to Default/Index, and the id is optional.
 */
using System.Web.Mvc;

namespace QuasaRo.UI.Mvc.Areas.Hosting
{
  public class HostingAreaRegistration : AreaRegistration
  {
    public override string AreaName
    {
      get { return "Hosting"; }
    }

    public override void RegisterArea(AreaRegistrationContext context)
    {
      context.MapRoute(
          "Hosting_Default",
          "hosting/{controller}/{action}/{id}",
          new { controller = "Default", action = "Index", id = UrlParameter.Optional }
      );
    }
  }
}
