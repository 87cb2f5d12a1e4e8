/*
 * Provides a wizard page that picks the site hosting the Idp and takes the core service's base
 * URL. On Load the combo is filled with the Idp applications found by InstallationHelper and the
 * first is selected. When the wizard validates this step, the page requires a selected site, a
 * non-empty URL and text that parses to an absolute URI. Each failure is flagged on its control
 * and counted. CoreBaseUri parses the text box on every read, so it reflects whatever is currently
 * typed.
 */
using System;
using System.Windows.Forms;
using EPiServer.Install.UI;
using QuasaRo.Installation.Common;

namespace QuasaRo.Installation.RegisterCoreInIdp
{
    public partial class ConfigPage : UserControl
    {
        readonly InputValidator _validator;
        public ConfigPage(WizardBase wizard)
        {
            InitializeComponent();

            wizard.ValidatingStep += WizardValidatingStep;
            _validator = new InputValidator(errorProvider1);
        }

        public Uri CoreBaseUri
        {
            get { return UriUtil.ParseUri(tbCoreBaseUrl.Text); }
            // Writes the URI's string form; reading it back parses the text again.
            set { tbCoreBaseUrl.Text = value.ToString(); }
        }

        public EPiServer.Install.WebServer.WebApplication CurrentEpiSite
        {
            get { return cbSitePath.SelectedItem as EPiServer.Install.WebServer.WebApplication; }
        }

        void WizardValidatingStep(object sender, StepValidationEventArgs e)
        {
            //Only validate our page
            if (this != e.CurrentPage)
                return;

            errorProvider1.Clear();
            int errors = 0;

            // The combo is a drop-down list, so it has no selection only when no Idp applications
            // were found.
            if (cbSitePath.SelectedItem == null)
            {
                errorProvider1.SetError(cbSitePath, Resources.ValueRequired);
                errors++;
            }

            // ValidateNotEmpty returns a count that is added to the running total.
            errors += _validator.ValidateNotEmpty(tbCoreBaseUrl);

            // A null parse result is reported as not a URI, and a relative one such as "core/" as
            // not absolute.
            var uri = UriUtil.ParseUri(tbCoreBaseUrl.Text);
            if (uri == null)
            {
                errorProvider1.SetError(tbCoreBaseUrl, Resources.SuppliedStringNotUri);
                errors++;
            }
            else if (!uri.IsAbsoluteUri)
            {
                errorProvider1.SetError(tbCoreBaseUrl, Resources.SuppliedStringMustBeAbsolute);
                errors++;
            }

            // Any counted error marks the step as failed.
            e.Error = errors > 0;
        }

        void ConfigPageLoad(object sender, EventArgs e)
        {
            var validIdpApplications = new InstallationHelper().GetValidIdpApplications();
            foreach (var validIdpApplication in validIdpApplications)
            {
                cbSitePath.Items.Add(validIdpApplication);
            }

            // ValueMember names the SiteName property of the WebApplication items added above.
            cbSitePath.ValueMember = "SiteName";
            if (cbSitePath.Items.Count > 0)
            {
                cbSitePath.SelectedIndex = 0;
            }
        }
    }
}
