/*
 * Registers the Setup MVC area with one route, Setup/{controller}/{action}/{id}. A bare /Setup URL
 * therefore goes to InstallController's Index action, and the id segment is optional.
 */
using System.Web.Mvc;

namespace QuasaRo.UI.Mvc.Areas.Setup
{
    public class SetupAreaRegistration : AreaRegistration
    {
        public override string AreaName => "Setup";

        public override void RegisterArea(AreaRegistrationContext context)
        {
            context.MapRoute(
                "Setup_default",
                "Setup/{controller}/{action}/{id}",
                new { controller = "Install", action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
