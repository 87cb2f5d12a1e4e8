using System.Web.Configuration;
using System.Web.Security;

namespace QuasaRo.Web
{
    /// <summary>
    /// Reads the system.web/authentication settings of the running application.
    /// </summary>
    public static class WebAuthenticationUtil
    {
        /// <summary>
        /// Null when the configuration has no authentication section.
        /// </summary>
        public static AuthenticationSection GetCurrentAuthenticationSection()
        {
            return WebConfigurationManager.GetSection("system.web/authentication") as AuthenticationSection;
        }

        /// <summary>
        /// The forms login URL, or null when forms authentication is not the configured mode.
        /// </summary>
        public static string GetFormsAuthenticationLoginUrlIfFormsIsEnabled()
        {
            var section = GetCurrentAuthenticationSection();
            if (section == null || section.Mode != AuthenticationMode.Forms || !FormsAuthentication.IsEnabled)
            {
                return null;
            }

            return FormsAuthentication.LoginUrl;
        }
    }
}
