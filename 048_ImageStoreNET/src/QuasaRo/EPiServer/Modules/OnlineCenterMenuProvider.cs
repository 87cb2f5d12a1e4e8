using System.Collections.Generic;
using System.Web.Routing;
using EPiServer.Shell.Navigation;
using EPiServer.Security;

namespace QuasaRo.EPiServer.Modules
{
    /// <summary>
    /// Establishes the configuration of the QuasaRo Online Center menu in Episerver
    /// </summary>
    [MenuProvider]
    class OnlineCenterMenuProvider : IMenuProvider
    {
        /// <summary>
        /// Specifies details of how QuasaRo's Online Center menu is configured in Episerver
        /// </summary>
        /// <returns>An IEnumerable of type MenuItem describing QuasaRo's Online center menu navigation item</returns>
        public IEnumerable<EPiServer.Shell.Navigation.MenuItem> GetMenuItems()
        {
            // The menu path places the entry under the global menu; the page it opens checks
            // access again itself.
            MenuItem onlineCenterMenuItem = new UrlMenuItem("QuasaRo", "/global/quasaro", "/ClientResources/QuasaRo/Pages/OnlineCenterMenu.aspx")
            {
                IsAvailable = (request) =>
                {
                    // Evaluated per request, so the entry only shows for users with edit access at
                    // that time.
                    return PrincipalInfo.HasEditAccess;
                }
            };
            return new MenuItem[] { onlineCenterMenuItem };
        }
    }
}
