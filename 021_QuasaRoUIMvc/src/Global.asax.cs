using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.UI.Mvc.Core;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.UI.Mvc.Models;

namespace QuasaRo.UI.Mvc
{
    /// <summary>
    /// The web application (Global.asax): starts the core through ApplicationBootstrapper and registers areas,
    /// routes, Web API, filters, model binders and the controller factory. The OWIN pipeline is Startup.
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            ApplicationBootstrapper.Instance.Start();

            RouteTable.Routes.MapMvcAttributeRoutes(); // before the areas' routes, which would take e.g. /utility/log/{level}
            AreaRegistration.RegisterAllAreas();
            GlobalConfiguration.Configure(WebApiConfig.Register);

            GlobalFilters.Filters.Add(new AiHandleErrorAttribute());
            GlobalFilters.Filters.Add(new ErrorHandlerAttribute());

            RouteCollection routes = RouteTable.Routes;
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            routes.MapRoute("Default", "{controller}/{action}/{id}",
                new { controller = "Library", action = "Index", id = UrlParameter.Optional },
                new[] { "QuasaRo.UI.Mvc.Controllers" });

            System.Web.Mvc.ModelBinders.Binders.Add(typeof(decimal), new DecimalModelBinder());
            System.Web.Mvc.ModelBinders.Binders.Add(typeof(decimal?), new DecimalModelBinder());

            ControllerBuilder.Current.SetControllerFactory(new StructureMapControllerFactory(IVObjectFactory.Container));
        }

        protected void Application_BeginRequest()
        {
            ApplicationBootstrapper.Instance.RestartApplicationIfDatabaseIsUpgraded(Request, Response);
            ApplicationBootstrapper.Instance.RedirectToSetupIfNotConfigured(Request, Response);
            ApplicationBootstrapper.Instance.RedirectToSetupIfUpgradeDatabaseNeeded(Request, Response);
        }

        protected void Application_End()
        {
            ApplicationBootstrapper.Instance.Stop();
        }
    }
}
