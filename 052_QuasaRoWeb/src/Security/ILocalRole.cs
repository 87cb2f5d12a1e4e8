/*
 * A local role, with a settable id and a settable name.
 */
using QuasaRo.Web.Security.Identity;

namespace QuasaRo.Web.Security
{
    public interface ILocalRole
    {
        string Id { get; set; }
        string Name { get; set; }
    }
}
