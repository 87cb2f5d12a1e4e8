using System.Web.Mvc;

namespace QuasaRo.UI.Mvc.Areas.Vidispine
{
    public class VidispineAreaRegistration : AreaRegistration
    {
        public override string AreaName => "Vidispine";

        public override void RegisterArea(AreaRegistrationContext context)
        {
            context.MapRoute(
                "Vidispine_default",
                "Vidispine/{mediaStorageTypeId}/{controller}/{action}/{id}",
                new { controller = "Settings", action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
