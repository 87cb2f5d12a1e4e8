/*
 * Pairs the role to delete with its Members array for display.
 */
using QuasaRo.Web.Security;

namespace QuasaRo.UI.Mvc.Areas.Utility.Models
{
    public class DeleteRoleModel
    {
        public ILocalRole Role { get; set; }
        public string[] Members { get; set; }
    }
}
