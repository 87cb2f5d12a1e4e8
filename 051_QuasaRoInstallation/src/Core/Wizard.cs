/*
 * Gives this wizard a ConfigPage bound to it, so the page receives its validation events, and sets
 * the wizard title.
 */
namespace QuasaRo.Installation.Core
{
    using EPiServer.Install.UI;

    [WizardSummary(ResourcesClass = typeof(Resources), TitleResourceId = "SummaryTitleReadyToInstall")]
    public class Wizard : CoreWizardBase<ConfigPage>
    {
        public Wizard()
        {
            this.ConfigPage = new ConfigPage(this);
            this.Title = Resources.QuasaRoCoreInstallTitle;
        }
    }
}
