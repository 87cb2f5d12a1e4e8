using Microsoft.Owin;
using Microsoft.Owin.Security.Cookies;

namespace QuasaRo.Adal.Providers
{
    /// <summary>
    /// The cookie that keeps an Entra ID sign-in; signing out at the configured logout path clears it.
    /// </summary>
    public class AdalCookieAuthenticationOptions : CookieAuthenticationOptions
    {
        public AdalCookieAuthenticationOptions(AdalConfigHelper config)
        {
            AuthenticationType = CookieAuthenticationDefaults.AuthenticationType;
            LogoutPath = new PathString(config.LogoutUrl);
            CookieSecure = CookieSecureOption.SameAsRequest;
        }
    }
}
