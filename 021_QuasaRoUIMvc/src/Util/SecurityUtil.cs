using QuasaRo.Web.Security;

namespace QuasaRo.UI.Mvc.Util
{
    public static class SecurityUtil
    {
        /// <summary>
        /// True when the configured security manager keeps its own users and roles (a local user
        /// catalog the utility pages can edit); false for external sign-in such as WS-Federation.
        /// </summary>
        public static bool UserOwnsCatalog => (SecurityManagerFactory.Instance.SecurityManager as ILocalSecurityManager)?.UserOwnsCatalog == true;
    }
}
