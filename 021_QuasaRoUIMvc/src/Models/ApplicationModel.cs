/*
 * Base view model that carries the signed-in user's name and role flags, plus the application's
 * virtual root path.
 */
using System;
using System.Security.Principal;
using System.Web;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models
{
    [Serializable]
    public class ApplicationModel : IApplicationModel
    {
        public string VirtualPath
        {
            get
            {
                return HttpRuntime.AppDomainAppVirtualPath;
            }
        }

        public GlobalRoles CurrentUserRoles { get; set; }

        public string CurrentUserName { get; set; }

        public bool IsUserInRole(GlobalRoles role)
        {
            // Role values are combined bit flags: any shared bit counts as a match, and zero roles
            // never match.
            return (CurrentUserRoles & role) > 0;
        }
    }
}
