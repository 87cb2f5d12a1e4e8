/*
 * Adds one global menu entry, QuasaRo at /global/quasaro, which loads OnlineCenterMenu.aspx from
 * this assembly's module resources.
 */
using System.Collections.Generic;
using EPiServer.Shell.Navigation;
using EPiServer.Security;
using EPiServer.Shell;
using EPiServer.PlugIn;
using EPiServer.Framework.Web;
using QuasaRo.EPiServer;
using System.Web.Routing;

namespace QuasaRo.EPiServer.Modules
{
    [MenuProvider]
    internal class OnlineCenterMenuProvider : IMenuProvider
    {
        public IEnumerable<MenuItem> GetMenuItems()
        {
            var globalMenu = new UrlMenuItem("QuasaRo", "/global/quasaro", Paths.ToResource(GetType().Assembly, "OnlineCenterMenu.aspx"))
            {
                // Shown only to users with edit access, while the page itself also admits users
                // who have only admin access.
                IsAvailable = request => PrincipalInfo.HasEditAccess
            };

            return new[] { globalMenu };
        }
    }
}
