/*
 * A wizard page that has the user pick a target web application and enter a service URL, port and
 * api-key secret, then checks them when the wizard validates the step. On load, the site selector
 * gets a placeholder entry plus one entry per valid site, each tagged with the version of the UI
 * assembly found in that site's folder, and the installer's own bundled assembly version becomes
 * the selector's current version. Changing the selection clears the fields, sets which ones are
 * editable and refills them from the site's client config. Step validation counts errors and
 * blocks the wizard when any are found.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;
using System.IO;
using EPiServer.Install;
using EPiServer.Install.UI;
using EPiServer.Install.WebServer;
using QuasaRo.Installation.Common;

namespace QuasaRo.Installation.Ui
{
    public partial class ConfigPage : UserControl
    {
        #region Fields

        /// <summary>
        /// Kept to read the installation root on load and to pass the selector's action back to the
        /// wizard.
        /// </summary>
        private readonly IvWizardBase _wizard;
        private readonly InstallationHelper _installationHelper;

        #endregion

        #region Properties

        /// <summary>
        /// Null while the placeholder is selected, since its item is null.
        /// </summary>
        public WebApplication CurrentEpiSite
        {
            get { return cbSitePath.SelectedItem as WebApplication; }
        }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigPage"/> class.
        /// </summary>
        /// <param name="wizard">The wizard.</param>
        public ConfigPage(IvWizardBase wizard)
        {
            InitializeComponent();
            _installationHelper = new InstallationHelper();
            _wizard = wizard;
            // The wizard raises this for every page, so the handler filters on the current page
            // itself.
            wizard.ValidatingStep += WizardValidatingStep;
            Validator = new InputValidator(ErrorProvider);
        }

        /// <summary>
        /// Any failure, such as a missing assembly, yields null, which the selection handler treats
        /// as "no UI installed yet".
        /// </summary>
        private Version GetQuasaRoUiVersion(string physicalPath)
        {
            try
            {
                var filePath = Path.Combine(physicalPath, @"bin\QuasaRo.UI.Mvc.dll");
                return InstallationHelper.GetFileVersion(filePath);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        #region Methods

        private void ConfigPageLoad(object sender, EventArgs e)
        {
            //populate the epi server site dropdown
            List<WebApplication> validEpiSites = new InstallationHelper().GetValidEpiApplications();
            var importFilePath = Path.Combine(_wizard.RootInstallationPath, @"ui\www\bin\QuasaRo.Ui.Mvc.dll");

            cbSitePath.CurrentVersion = InstallationHelper.GetFileVersion(importFilePath);
            // The placeholder carries a null item, so selecting it makes CurrentEpiSite null.
            cbSitePath.AddItem(null, "< -- Select target site -- >", null);

            if (validEpiSites != null)
            {
                var items = validEpiSites.ConvertAll<VersionedItem>(s =>
                    new VersionedItem
                        {
                            Item = s,
                            Name = s.SiteName,
                            Version = GetQuasaRoUiVersion(Path.Combine(InstallationHelper.UiBasePath, s.SiteName))
                        });

                cbSitePath.AddItemRange(items);
            }

            // Selects the first entry, the placeholder, so no site starts out chosen.
            if (cbSitePath.Count > 0)
                cbSitePath.SelectedIndex = 0;
        }

        private void WizardValidatingStep(object sender, StepValidationEventArgs e)
        {
            // Ignore validation requests aimed at other pages.
            if (this != e.CurrentPage)
                return;


            ErrorProvider.Clear();

            int errors = 0;

            InstallationHelper installationHelper = new InstallationHelper();

            // Both checks return an error count that is added to the total.
            errors += Validator.ValidateNotEmpty(txtSdkUserPassword);
            errors += cbSitePath.ValidateSelectedItem(ErrorProvider);

            var selectedEpiSite = cbSitePath.SelectedItem as WebApplication;
            // Without a site there is nothing to check the service against, so the step fails
            // right away.
            if (selectedEpiSite == null)
            {
                ErrorProvider.SetError(cbSitePath, Resources.ValueRequired);
                e.Error = true;
                return;
            }

            // The bare scheme prefix counts as an empty URL.
            if (txtServiceUrl.Text == "https://")
            {
                ErrorProvider.SetError(txtServiceUrl, Resources.ValueRequired);
                errors++;
            }

            string invalid;
            string message;
            string reference = txtServiceUrl.Text + ":" + txtPort.Text;
            bool valid = installationHelper.ValidateSdkUser(reference, "iv4sdk", txtSdkUserPassword.Text, out invalid, out message);
            if (!valid)
            {
                // An "serviceurl" code marks the URL box; any other code marks the secret box.
                TextBox control = invalid == "serviceurl" ? txtServiceUrl : txtSdkUserPassword;

                if (string.IsNullOrEmpty(message))
                    message = "Cannot validate Client identity";

                ErrorProvider.SetError(control, message);
                errors++;

                // Makes the fields named by the failure editable again so the user can correct
                // them.
                if (invalid == "serviceurl")
                    txtServiceUrl.ReadOnly = txtPort.ReadOnly = false;
                else
                {
                    txtSdkUserPassword.ReadOnly = false;
                //allow modifying these settings when validation fails
                    gpClientIdentitySettings.Enabled = true;
                }
            }

            e.Error = errors > 0;
        }
        #endregion

        private void CbSitePathSelectedValueChanged(object sender, EventArgs e)
        {
            ErrorProvider.Clear();
            txtServiceUrl.Text = txtPort.Text = txtSdkUserPassword.Text = string.Empty;  
            // URL and port can be edited only when the selected entry's action is Install.
            txtServiceUrl.ReadOnly = txtPort.ReadOnly = !(cbSitePath.Action == ActionType.Install);

            var selectedVersion = cbSitePath.SelectedVersionedItem;

            // A site whose UI version could not be read is treated as a fresh installation.
            var isInstallation = cbSitePath.SelectedItem == null || selectedVersion.Version == null;
            // Both parts must hold, so 4.3 gives true but 4.4 and 3.5 give false.
            var isOldUi = selectedVersion != null && selectedVersion.Version != null &&
                          selectedVersion.Version.Major <= 4 && selectedVersion.Version.Minor < 4;
            // The secret can be entered only for a fresh install or an old UI.
            gpClientIdentitySettings.Enabled = (isInstallation || isOldUi);

            _wizard.WizardAction = cbSitePath.Action;
            if (CurrentEpiSite == null)
            {
                // The placeholder is given no action.
                cbSitePath.OverrideSelectedItemAction(ActionType.None);
                return;
            }
            
            // With no action there is nothing to prefill, so the fields stay empty.
            if (CurrentEpiSite == null || cbSitePath.Action == ActionType.None)
            {
                return;
            }
                var physicalPath = Path.Combine(InstallationHelper.UiBasePath, CurrentEpiSite.SiteName);

                var serviceUrl = "";
                // A missing config file leaves the URL empty instead of failing.
                try
                {
                    serviceUrl = _installationHelper.GetCoreAddressFromClientConfig(physicalPath, "QuasaRo.Client.config");
                }
                catch (FileNotFoundException)
                {
                    //ignore
                }

                if (!string.IsNullOrEmpty(serviceUrl))
                {
                    var url = new Uri(serviceUrl);
                    txtServiceUrl.Text = url.GetComponents(UriComponents.Scheme | UriComponents.Host, UriFormat.Unescaped);
                    txtPort.Text = url.Port.ToString(CultureInfo.InvariantCulture);
                }

                var botPassword = "";
                try 
                {
                    botPassword = _installationHelper.GetConfiguredSdkPasswordForUi(physicalPath, "QuasaRo.Client.config");
                }catch (FileNotFoundException){
                    //ignore
                }

                // The stored secret is prefilled only when the site's UI is not an old one.
                if (!isOldUi && !string.IsNullOrEmpty(botPassword))
                {
                    txtSdkUserPassword.Text = botPassword;
                }
        }
    }
}
