/*
 * Provides a wizard page where the user picks an EPiServer web application and enters an SDK user
 * name. On Load the site combo is filled with the applications returned by InstallationHelper and
 * the first one is selected. Each selection change rebuilds the read-only Idp URL from the
 * selected site. CurrentSite and CurrentIISAppPool look up the IIS site and pool by the selected
 * application's names on every read. Validation runs only for this page's step and requires a
 * non-empty SDK user.
 */
using System;
using System.Windows.Forms;
using EPiServer.Install.UI;
using QuasaRo.Installation.Common;
using Microsoft.Web.Administration;

namespace QuasaRo.Installation.Idp
{
    public partial class ConfigPage : UserControl
    {
        /// <summary>
        /// Wraps the page's ErrorProvider so that failed fields are flagged next to their controls.
        /// </summary>
        protected InputValidator Validator;

        public Site CurrentSite
        {
            // A new helper runs the lookup on every read, so the result reflects IIS at that
            // moment and is not cached.
            get { return new InstallationHelper().GetSiteByName(CurrentEpiSite.SiteName); }
        }

        public EPiServer.Install.WebServer.WebApplication CurrentEpiSite
        {
            get { return cbSitePath.SelectedItem as EPiServer.Install.WebServer.WebApplication; }
        }

        public ApplicationPool CurrentIISAppPool
        {
            get
            {
                return new InstallationHelper().GetIISApplicationPoolByName(CurrentEpiSite.AppPoolName);
            }
        }

        public ConfigPage(WizardBase wizard)
        {
            InitializeComponent();
            
            // The wizard raises this for every step, which is why the handler checks the current
            // page first.
            wizard.ValidatingStep += WizardValidatingStep;
            Validator = new InputValidator(ErrorProvider);
        }

        private void ConfigPageLoad(object sender, EventArgs e)
        {
            var validEpiApplications = new InstallationHelper().GetValidEpiApplications();
            cbSitePath.Items.AddRange(validEpiApplications.ToArray());
            cbSitePath.ValueMember = "SiteName";

            if (cbSitePath.Items.Count > 0)
            {
                // Setting the index raises SelectedValueChanged, which fills txtIdpUrl; with no
                // items the URL box stays empty.
                cbSitePath.SelectedIndex = 0;
            }
        }

        private void CbSitePathSelectedValueChanged(object sender, EventArgs e)
        {
            txtIdpUrl.Text = CurrentEpiSite != null ? CurrentEpiSite.SiteUrl.ToString().TrimEnd('/') + Resources.DefaultQuasaRoIdpUrl : "";
        }

        void WizardValidatingStep(object sender, StepValidationEventArgs e)
        {
            //Only validate our page
            if (this != e.CurrentPage)
                return;

            ErrorProvider.Clear();
            int errors = 0;
            errors += Validator.ValidateNotEmpty(txtSdkUser);

            e.Error = errors > 0;
        }
    }
}
