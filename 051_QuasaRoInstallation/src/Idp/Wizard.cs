/*
 * Runs an installation wizard around one ConfigPage that picks the target site. PreShow creates
 * and adds that page and hooks step validation. The validation stops on the page when no EPiServer
 * site was found or when the app pool runs the wrong runtime. PostShow copies the page's site,
 * EPiServer application and IIS app pool into this wizard, then derives the app pool identity, the
 * SSL certificate and the deployed EPiServer version from them. VppPath and
 * ProtectedModulesPhysicalPath read the site's configuration on every access, so they need
 * PostShow to have set CurrentEpiSite.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using EPiServer.Install.UI;
using QuasaRo.Installation.Common;
using QuasaRo.Installation.Idp;
using QuasaRo.Installation.Common.Interface;
using QuasaRo.Installation.Common.Util;
using Microsoft.Web.Administration;

namespace QuasaRo.Installation.Idp
{
    public class Wizard : EPiServer.Install.UI.WizardBase, IIdpWizard
    {
        public ConfigPage ConfigPage { get; private set; }
        public Site CurrentSite { get; private set; }
        public EPiServer.Install.WebServer.WebApplication CurrentEpiSite { get; private set; }
        public ApplicationPool CurrentIISAppPool { get; private set; }
        public Version CurrentEPiServerVersion { get; private set; }
        public Dictionary<string, string> XmlMergeDictionary { get; set; }
        public string AppPoolUserIdentity { get; private set; }
        public X509Certificate EPiSslCertificate { get; private set; }

        /// <summary>
        /// Backed directly by the config page's text box, so it fails with a null ConfigPage until
        /// PreShow has run.
        /// </summary>
        public string SdkUser
        {
            get { return ConfigPage.txtSdkUser.Text; }
            set { ConfigPage.txtSdkUser.Text = value; }
        }

        // The rest of IIdpWizard: the IdP wizard only installs and asks for no SDK password.
        public ActionType WizardAction { get { return ActionType.Install; } }
        public string SdkUserPassword { get { return null; } }
        public string RootInstallationPath { get; set; }

        public string VppPath
        {
            get
            {
                // Reads the appData basePath attribute from the site configuration; when the
                // attribute is absent, the result is null.
                var node = CurrentEpiSite.Configuration.SelectSingleNode("/configuration/episerver.framework/appData/@basePath");
                return node != null ? node.Value : null;
            }
        }

        public string ProtectedModulesPhysicalPath
        {
            get
            {
                // Selects the physicalPath of the virtual path provider named ProtectedAddons and
                // expands its EPiServer path variables; it is null when no such provider is
                // configured.
                var node = CurrentEpiSite.Configuration.SelectSingleNode("/configuration/episerver.framework/virtualPathProviders/add[@name='ProtectedAddons']/@physicalPath");
                return node != null ? this.ExpandEPiServerPathVariables(node.Value) : null;
            }
        }

        public Wizard()
        {
            base.TypeOfWizard = WizardBase.WizardType.Installation;
            base.ShowSummaryPage = false;
            base.Height = 600;
            base.Title = Resources.QuasaRoIdpInstallTitle;
            // Starts empty so callers can add merge entries without a null check.
            XmlMergeDictionary = new Dictionary<string, string>();
        }

        protected override void PreShow()
        {
            ConfigPage = new ConfigPage(this);
            base.Pages.Add(ConfigPage);
            // Hooked after ConfigPage is created, because the handler reads it.
            ValidatingStep += WizardValidatingStep;
        }

        protected override void PostShow()
        {
            // Any exception here, for example a null CurrentEpiSite, sets _wizardResultOK to false
            // instead of propagating. Properties assigned before the failing step keep their
            // values.
            try
            {
                CurrentSite = ConfigPage.CurrentSite;
                CurrentEpiSite = ConfigPage.CurrentEpiSite;
                CurrentIISAppPool = ConfigPage.CurrentIISAppPool;
                AppPoolUserIdentity = InstallationHelper.GetAppUserIdentity(CurrentIISAppPool);
                EPiSslCertificate = InstallationHelper.GetSslCert(CurrentSite);
                // The version comes from the episerver.dll deployed in the site, not from any
                // installer setting.
                CurrentEPiServerVersion = CurrentEpiSite.GetDeployedAssemblyVersion("episerver.dll");
            }
            catch
            {
                _wizardResultOK = false;
            }
        }

        private void WizardValidatingStep(object sender, EPiServer.Install.UI.StepValidationEventArgs e)
        {
            // Only the config page is checked; steps on other pages are not validated here.
            if (e.CurrentPage is ConfigPage)
            {
                if (ConfigPage.CurrentEpiSite == null)
                {
                    // Setting e.Error marks the step as invalid, and the message box tells the
                    // user why.
                    e.Error = true;
                    MessageBox.Show(Resources.NoSiteFoundToInstallQuasaRoOn, Resources.InstallationError, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                else if (ConfigPage.CurrentIISAppPool != null && ConfigPage.CurrentIISAppPool.ManagedRuntimeVersion != "v4.0")
                {
                    // A null app pool skips this check. Any pool whose ManagedRuntimeVersion is
                    // not exactly "v4.0", such as "v2.0", is rejected.
                    e.Error = true;
                    MessageBox.Show(Resources.WrongRuntimeVersion, Resources.InstallationError, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }
    }
}
