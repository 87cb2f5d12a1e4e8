/*
 * Sets up an installation wizard titled "Register Idp in Core" with one config page. The page is
 * created in the constructor and added to the wizard's pages in PreShow; PostShow does nothing.
 */
using System.Windows.Forms;
using EPiServer.Install.UI;
using QuasaRo.Installation.RegisterIdpInCore;

namespace QuasaRo.Installation.RegisterIdpInCore
{
    public class Wizard : EPiServer.Install.UI.WizardBase
    {
        public RegisterIdpInCore.ConfigPage ConfigPage { get; private set; }

        public Wizard()
        {
            base.TypeOfWizard = WizardBase.WizardType.Installation;
            base.ShowSummaryPage = false;
            base.Height = 600;
            base.Title = "Register Idp in Core";
            ConfigPage = new ConfigPage(this);
        }

        protected override void PreShow()
        {
            base.Pages.Add(ConfigPage);
        }

        protected override void PostShow()
        {
        }
    }


}
