/*
 * Describes what a view model exposes about the signed-in user: a name, a set of global roles, and
 * a role check over those roles.
 */
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models
{
    public interface IApplicationModel
    {
        /// <summary>
        /// Gets or sets the roles for the current user
        /// </summary>
        GlobalRoles CurrentUserRoles { get; set; }

        string CurrentUserName { get; set; }

        /// <summary>
        /// Returns true if the current user is in the role <paramref name="role"/>
        /// </summary>
        /// <param name="role"></param>
        /// <returns></returns>
        bool IsUserInRole(GlobalRoles role);
    }

}
