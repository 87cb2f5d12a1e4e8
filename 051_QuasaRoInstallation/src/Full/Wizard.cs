/*
 * Collects the details of an existing EPiServer site and exposes them as properties to the
 * installation steps. The constructor wires up the configuration page and step validation.
 * PostShow then copies the chosen site from that page and derives from it the app pool identity,
 * SSL certificate and deployed EPiServer version, so every later lookup depends on that call
 * having succeeded. Path properties read the site's configuration XML on first use and cache the
 * result, and the machine key properties defer to InstallationHelper while unset.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using EPiServer.Install;
using EPiServer.Install.UI;
using EPiServer.Install.WebServer;
using QuasaRo.Installation.Common;
using QuasaRo.Installation.Common.Interface;
using QuasaRo.Installation.Common.Util;
using QuasaRo.Installation.Core;

namespace QuasaRo.Installation.Full
{
    /// <summary>
    /// Wizard for installing QuasaRo on an existing EPiServer site; the summary page lists the
    /// properties marked with WizardSummaryItem.
    /// </summary>
    [WizardSummary(ResourcesClass = typeof(Resources), TitleResourceId = "SummaryTitleReadyToInstall")]
    public class Wizard : CoreWizardBase<ConfigPage>, IIdpWizard, IUiWizard
    {
        /// <summary>
        /// Implementation of the IEPiSiteRef
        /// </summary>
        public WebApplication CurrentEpiSite { get;  private set; }

        // Summary of currently selected EPiServer Site Name
        [WizardSummaryItem(DescriptionResourceId = "QuasaRoCoreSummaryCurrentEpiSiteName", CategoryResourceId = "QuasaRoUiSummarySiteSettings")]
        public string SiteName { get { return CurrentEpiSite.SiteName; } }

        /// <summary>
        /// Cache for VppPath; an empty string counts as unset, so an empty attribute value is
        /// re-read on every access.
        /// </summary>
        private string _vppPath;

        public string VppPath
        {
            get
            {
                if (string.IsNullOrEmpty(_vppPath))
                {
                    // The appData basePath attribute is returned as stored, with no path-variable
                    // expansion, unlike ProtectedModulesPhysicalPath.
                    var node = CurrentEpiSite.Configuration.SelectSingleNode("/configuration/episerver.framework/appData/@basePath");
                    // A missing attribute throws ApplicationException instead of returning null,
                    // so callers fail at first access rather than receiving an empty path.
                    if (node == null)
                        throw new ApplicationException("Cannot find basePath attribute node at /configuration/episerver.framework/appData/@basePath");
                    _vppPath = node.Value;
                }
                return _vppPath;
            }
        }

        private string _protectedModulesPhysicalPath;

        public string ProtectedModulesPhysicalPath {
            get
            {
                if (string.IsNullOrEmpty(_protectedModulesPhysicalPath))
                {
                    var node = CurrentEpiSite.Configuration.SelectSingleNode("/configuration/episerver.framework/virtualPathProviders/add[@name='ProtectedAddons']/@physicalPath");
                    if (node == null)
                        throw new ApplicationException("Cannot find physicalPath attribute node at /configuration/episerver.framework/virtualPathProviders/add[@name='ProtectedAddons']/@physicalPath");
                    // The physicalPath value passes through ExpandEPiServerPathVariables before
                    // caching, so the cached string is the expanded form.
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
                // When the field is null, a new InstallationHelper receives this wizard through
                // SetupMachineKeys, and the field is read afterwards; the getter returns whatever
                // the field then holds, which stays null if that call assigns nothing.
                if (_decryptionKey == null)
                {
                    var installationHelper = new InstallationHelper();
                    installationHelper.SetupMachineKeys(this);
                }
                return _decryptionKey;
            }
            set { _decryptionKey = value; }
        }

        private string _validationKey;
        public string ValidationKey
        {
            get
            {
                // Same deferred lookup as DecryptionKey; each read while the field is null creates
                // a fresh InstallationHelper and repeats the call.
                if (_validationKey == null)
                {
                    var installationHelper = new InstallationHelper();
                    installationHelper.SetupMachineKeys(this);
                }
                    
                return _validationKey;
            }
            set { _validationKey = value; }
        }

        public Version CurrentEPiServerVersion { get; private set; }

        public string AppPoolUserIdentity { get;  private set; }

        public X509Certificate EPiSslCertificate { get; private set; }

        public Wizard()
        {
            ConfigPage = new ConfigPage(this);
            WizardAction = ActionType.Install;
            Title = Resources.QuasaRoFullInstallTitle;
            // Subscribing here makes WizardValidatingStep run on step validation, which is what
            // stops the user leaving the configuration page without a usable site.
            ValidatingStep += WizardValidatingStep;
            
        }

        /// <summary>
        /// When the wizard is loaded extract information about the website being used.
        /// </summary>
        protected override void PostShow()
        {
            // Any exception in these lookups is swallowed and only recorded by clearing
            // _wizardResultOK, and base.PostShow is then skipped.
            try
            {
                // Must run first: the app pool, site and version lookups below, as well as
                // SiteName, all read CurrentEpiSite.
                CurrentEpiSite = ConfigPage.CurrentEpiSite;
                var installationHelper = new InstallationHelper();
                AppPoolUserIdentity = InstallationHelper.GetAppUserIdentity(installationHelper.GetIISApplicationPoolByName(CurrentEpiSite.AppPoolName));
                
                var site = new InstallationHelper().GetSiteByName(CurrentEpiSite.SiteName);
                EPiSslCertificate = InstallationHelper.GetSslCert(site);
                
                CurrentEPiServerVersion = CurrentEpiSite.GetDeployedAssemblyVersion("episerver.dll");

                base.PostShow();
            }
            catch (Exception )
            {
                _wizardResultOK = false;
            }
        }

        #region IIdpWizard Members


        public string GetAppPoolIdentityAsIdentity(string appPoolName)
        {
            // Builds the virtual app pool account name; for example, "DefaultAppPool" gives "IIS
            // APPPOOL\DefaultAppPool".
            return string.Format(@"IIS APPPOOL\{0}", appPoolName);
        }

        public bool CreateAppPool(string appPoolName)
        {
            var installationHelper = new InstallationHelper();
            return installationHelper.CreateAppPool(appPoolName);
        }

        public string RemoveAppPool(string appPoolName)
        {
            var installationHelper = new InstallationHelper();
            return installationHelper.RemoveAppPool(appPoolName);
        }
        
        #endregion


        public string UpdateWebConfigConfigurationWithRemoveModules(string xmlMergeDocument)
        {
            var installationHelper = new InstallationHelper();
            // The merge document is applied against the site's physical path, so CurrentEpiSite
            // must already have been set by PostShow.
            return installationHelper.UpdateWebConfigConfigurationWithRemoveModules(xmlMergeDocument, CurrentEpiSite.PhysicalPath);
        }

        private void WizardValidatingStep(object sender, StepValidationEventArgs e)
        {
            if (e.CurrentPage is ConfigPage)
            {
                // A missing site sets e.Error and shows a warning, and the runtime check is then
                // not reached.
                if (ConfigPage.CurrentEpiSite == null)
                {
                    e.Error = true;
                    MessageBox.Show(Resources.NoSiteFoundToInstallQuasaRoOn, Resources.InstallationError, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (ConfigPage.CurrentIISAppPool != null && ConfigPage.CurrentIISAppPool.ManagedRuntimeVersion != "v4.0")
                {
                    // The runtime check applies only when an app pool is known, so a null pool
                    // passes. The version is compared as an exact string, so "v2.0" or an empty
                    // value is rejected.
                    e.Error = true;
                    MessageBox.Show(Resources.WrongRuntimeVersion, Resources.InstallationError, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

    }
}
