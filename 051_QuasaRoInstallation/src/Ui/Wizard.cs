/*
 * Drives one configuration page that installs the UI into an EPiServer site. The constructor can
 * resolve a site by name for single-site installs. PreShow creates and adds ConfigPage and
 * pre-fills the service URL. PostShow takes the site chosen in the page's combo box, then looks up
 * its app pool identity and the deployed episerver.dll version. Service URL, port and SDK password
 * read straight through to ConfigPage text boxes, so they only work after PreShow. The VPP and
 * protected-modules paths are read lazily from the site's configuration XML and cached. Machine
 * keys are obtained on demand through InstallationHelper.SetupMachineKeys, which receives this
 * wizard.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using QuasaRo.Installation.Common;
using QuasaRo.Installation.Common.Interface;
using QuasaRo.Installation.Common.Util;
using EPiServer.Install.UI;
using EPiServer.Install.WebServer;

namespace QuasaRo.Installation.Ui
{
    [WizardSummary(
        ResourcesClass = typeof(Resources),
        TitleResourceId = "SummaryTitleReadyToInstall")]
    public class Wizard : IvWizardBase, IUiWizard
    {
        /// <summary>
        /// Null or empty means not read yet; the path getters fill these from the site
        /// configuration.
        /// </summary>
        private string _vppPath;
        private string _protectedModulesPhysicalPath;

        /// <summary>
        /// Null until PreShow runs, so any property reading a text box throws
        /// NullReferenceException before then.
        /// </summary>
        public ConfigPage ConfigPage { get; private set; }

        /// <summary>
        /// Set by the constructor for single-site installs, then replaced in PostShow by the page's
        /// selection.
        /// </summary>
        public WebApplication CurrentEpiSite { get; set; }

        public Version CurrentEPiServerVersion { get; private set; }

        public string AppPoolUserIdentity { get; private set; }


        [WizardSummaryItem(
            CategoryResourceId = "QuasaRoUiSummarySiteSettings",
            DescriptionResourceId = "QuasaRoCoreSummaryCurrentEpiSiteName")]
        public string SiteName
        {
            // Throws NullReferenceException while no site is set.
            get { return CurrentEpiSite.SiteName; }
        }

        [WizardSummaryItem(
            CategoryResourceId = "QuasaRoCoreSummerySdkSettings",
            DescriptionResourceId = "QuasaRoCoreSummerySdkUser")]
        public override string SdkUser
        {
            // Always the constant API key, whatever the page holds.
            get { return Constants.DefaultApiKey; }
        }

        [WizardSummaryItem(
            CategoryResourceId = "QuasaRoCoreSummerySdkSettings",
            DescriptionResourceId = "QuasaRoCoreSummerySdkUserPassword",
            MaskInput = true)]
        public override string SdkUserPassword
        {
            // MaskInput on the summary attribute marks this password for masking on the summary
            // page.
            get { return ConfigPage.txtSdkUserPassword.Text; }
        }

        [WizardSummaryItem(
            CategoryResourceId = "QuasaRoCoreSummerySettings",
            DescriptionResourceId = "QuasaRoCoreSummeryServiceUrl")]
        public string ServiceUrl
        {
            get { return ConfigPage.txtServiceUrl.Text; }
            set { ConfigPage.txtServiceUrl.Text = value; }
        }

        [WizardSummaryItem(
            CategoryResourceId = "QuasaRoCoreSummerySettings",
            DescriptionResourceId = "QuasaRoCoreSummeryPort")]
        public string Port
        {
            get { return ConfigPage.txtPort.Text; }
            set { ConfigPage.txtPort.Text = value; }
        }


        /// <summary>
        /// The path to the folder for the VPP files
        /// </summary>
        public string VppPath
        {
            get
            {
                // Emptiness is checked rather than just null, so an empty attribute value is
                // re-read on every access.
                if (string.IsNullOrEmpty(_vppPath))
                {
                    var node = CurrentEpiSite.Configuration.SelectSingleNode("/configuration/episerver.framework/appData/@basePath");
                    if (node == null)
                    {
                        throw new ApplicationException("Cannot find basePath attribute node at /configuration/episerver.framework/appData/@basePath");
                    }
                    // The raw attribute value is cached as is, with no path-variable expansion.
                    _vppPath = node.Value;
                }
                return _vppPath;
            }
        }

        /// <summary>
        /// The physical path to the 'ProtectedAddons' folder
        /// </summary>
        public string ProtectedModulesPhysicalPath
        {
            get
            {
                if (string.IsNullOrEmpty(_protectedModulesPhysicalPath))
                {
                    var node = CurrentEpiSite.Configuration.SelectSingleNode("/configuration/episerver.framework/virtualPathProviders/add[@name='ProtectedAddons']/@physicalPath");
                    if (node == null)
                    {
                        throw new ApplicationException("Cannot find physicalPath attribute node at /configuration/episerver.framework/virtualPathProviders/add[@name='ProtectedAddons']/@physicalPath");
                    }

                    // Unlike VppPath, the value goes through ExpandEPiServerPathVariables before
                    // it is cached.
                    _protectedModulesPhysicalPath = this.ExpandEPiServerPathVariables(node.Value);
                }
                return _protectedModulesPhysicalPath;
            }
        }

        private string _decryptionKey;
        public string DecryptionKey
        {
            get
            {
                // Only null triggers setup, so an explicitly set empty key is kept. The getter
                // relies on SetupMachineKeys assigning the key through this wizard. If it does
                // not, null is returned and the next read tries again.
                if (_decryptionKey == null)
                {
                    var installHelper = new InstallationHelper();
                    installHelper.SetupMachineKeys(this);
                }
                return _decryptionKey;
            }
            set
            {
                _decryptionKey = value;
            }
        }

        private string _validationKey;
        public string ValidationKey
        {
            get
            {
                // Each call builds a new helper, which may also set the decryption key through the
                // setters.
                if (_validationKey == null)
                {
                    var installHelper = new InstallationHelper();
                    installHelper.SetupMachineKeys(this);
                }
                return _validationKey;
            }
            set
            {
                _validationKey = value;
            }
        }


        public Wizard(bool singleSiteInstall = false, string siteName = null)
        {
            //Initialize
            ShowSummaryPage = true;
            Height = 600;


            Title = Resources.QuasaRoUiInstallTitle;
            XmlMergeDictionary = new Dictionary<string, string>();

            if (singleSiteInstall)
            {
                // Single-site mode needs a site name; the page selection cannot stand in here.
                if (string.IsNullOrEmpty(siteName))
                    throw new ArgumentNullException("siteName", Resources.SiteNameNullError);

                // Any failure resolving the site is swallowed and only marks the wizard result as
                // not OK.
                try
                {
                    var installHelper = new InstallationHelper();
                    CurrentEpiSite = installHelper.GetEpiSiteByName(siteName);
                }
                catch
                {
                    _wizardResultOK = false;
                }
            }
        }


        protected override void PreShow()
        {

            ConfigPage = new ConfigPage(this);
            Pages.Add(ConfigPage);

            // Set after the page is built, so the user starts from the scheme prefix.
            ConfigPage.txtServiceUrl.Text = "https://";
        }

        /// <summary>
        /// Method called when Wizard is about to exit.
        /// </summary>
        protected override void PostShow()
        {
            // The cast yields null when nothing is selected or the item is not a WebApplication,
            // and that case throws.
            CurrentEpiSite = ConfigPage.cbSitePath.SelectedItem as WebApplication;
            if (CurrentEpiSite == null)
            {
                throw new System.NullReferenceException(Resources.CurrentEpiSiteNotFound);
            }

            var installHelper = new InstallationHelper();
            // Must come after the site is known, because the app pool is looked up by the site's
            // AppPoolName.
            AppPoolUserIdentity = InstallationHelper.GetAppUserIdentity(installHelper.GetIISApplicationPoolByName(CurrentEpiSite.AppPoolName));
            CurrentEPiServerVersion = CurrentEpiSite.GetDeployedAssemblyVersion("episerver.dll");
        }

        /// <summary>
        /// Notifies the UI component that one of the wizards pages has changed. This 
        /// method is called directly after the actual switch has been completed.
        /// </summary>
        /// <param name="previousStepIndex"></param>
        /// <param name="currentStepIndex"></param>
        public override void OnStepChanged(int previousStepIndex, int currentStepIndex)
        {
            base.OnStepChanged(previousStepIndex, currentStepIndex);
            // Casts by numeric value, so ActionType values map onto WizardType by number. For
            // example, Install (0) becomes the WizardType whose value is 0.
            TypeOfWizard = (WizardBase.WizardType)WizardAction;
        }

        public string GetAppPoolIdentityAsIdentity(string appPoolName)
        {
            // For example, "DefaultAppPool" gives "IIS APPPOOL\DefaultAppPool"; the name is not
            // checked against IIS.
            return string.Format(@"IIS APPPOOL\{0}", appPoolName);
        }

        public bool CreateAppPool(string appPoolName)
        {
            // Delegates to a fresh helper and returns its success flag unchanged.
            var installHelper = new InstallationHelper();
            return installHelper.CreateAppPool(appPoolName);
        }

        public string RemoveAppPool(string appPoolName)
        {
            // Returns whatever string the helper produces for the removal.
            var installHelper = new InstallationHelper();
            return installHelper.RemoveAppPool(appPoolName);
        }

        public string UpdateWebConfigConfigurationWithRemoveModules(string xmlMergeDocument)
        {
            var installHelper = new InstallationHelper();
            // Merges into the web.config under the current site's physical path, so a site must be
            // set first.
            return installHelper.UpdateWebConfigConfigurationWithRemoveModules(xmlMergeDocument, CurrentEpiSite.PhysicalPath);
        }
    }
}
