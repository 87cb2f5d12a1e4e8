/*
 * Adds one "QuasaRo" item at /global/quasaro to the EPiServer navigation. It links to the module's
 * OnlineCenterMenu.aspx resource.
 */
using System.Collections.Generic;
using EPiServer.Security;
using EPiServer.Shell;
using EPiServer.Shell.Navigation;

namespace QuasaRo.EPiServer.Providers
{
    [MenuProvider]
    class OnlineCenterMenuProvider : IMenuProvider
    {
        public IEnumerable<MenuItem> GetMenuItems()
        {
            return new[]
                {
                        new UrlMenuItem(
                                "QuasaRo"
                          ,     "/global/quasaro"
                          ,   Paths.ToResource(GetType().Assembly, "OnlineCenterMenu.aspx") )
                        {
                            // Whether the item is shown depends only on edit access, evaluated for
                            // each request.
                            IsAvailable = request => PrincipalInfo.HasEditAccess
                        }
                };
        }
    }
}
