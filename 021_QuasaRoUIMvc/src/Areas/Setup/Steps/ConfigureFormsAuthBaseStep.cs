using QuasaRo.UI.Mvc.Areas.Setup.Models;

namespace QuasaRo.UI.Mvc.Areas.Setup.Steps
{
    /// <summary>
    /// Base of the steps that configure forms authentication (the membership security manager);
    /// they are needed only when that sign-in method was chosen.
    /// </summary>
    public abstract class ConfigureFormsAuthBaseStep : SetupStep
    {
        public override bool IsNeeded()
        {
            // none chosen yet: the security manager factory's default is the membership one
            var method = AuthenticationSetupSettings.CurrentSettings.SelectedAuthenticationMethod;
            return method == null || method == AuthenticationSetupSettings.FormsAuthenticationMethodKey;
        }
    }
}
