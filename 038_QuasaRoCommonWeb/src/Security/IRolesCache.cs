/*
 * Contract for per-user role lookups whose cached results can be cleared.
 */
namespace QuasaRo.Common.Web.Security
{
    public interface IRolesCache
    {
        void InvalidateCache(string username);

        string[]? GetRolesForUser(string username);
    }
}
