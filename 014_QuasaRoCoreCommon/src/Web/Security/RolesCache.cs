using QuasaRo.Common.Web.Security;

namespace QuasaRo.Core.Common.Web.Security;
public static class RolesCache
{
    /// <summary>
    /// Set by BootstrapQuasaRoCore and cleared by DisposeQuasaRoCore; both methods below
    /// dereference it, so calls before bootstrap throw NullReferenceException.
    /// </summary>
    internal static IRolesCache Instance { get; set; }

    public static void InvalidateCache(string username)
    {
        Instance.InvalidateCache(username);
    }

    public static string[] GetRolesForUser(string username)
    {
        return Instance.GetRolesForUser(username);
    }
}
