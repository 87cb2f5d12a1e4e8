/*
 * Registers the Utility area with one route. Missing segments take defaults, so /Utility reaches
 * Settings/Index and id may be omitted.
 */
using System.Web.Mvc;

namespace QuasaRo.UI.Mvc.Areas.Utility
{
	public class UtilityAreaRegistration : AreaRegistration 
	{
		public override string AreaName 
		{
			get 
			{
				return "Utility";
			}
		}

		public override void RegisterArea(AreaRegistrationContext context) 
		{
			context.MapRoute(
				"Utility_default",
				"Utility/{controller}/{action}/{id}",
				new { controller = "Settings",action = "Index", id = UrlParameter.Optional }
			);
		}
	}
}
