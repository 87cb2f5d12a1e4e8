/*
 * Implements a wizard page that installs or upgrades a core service for a chosen web application.
 * On Load it asks InstallationHelper for candidate applications, wraps each one in an IvSiteInfo,
 * drops the partial installations and fills the site selector. Choosing a site sets the wizard's
 * action and locks or unlocks the fields. For an install it fills in defaults. For an upgrade it
 * reads the existing service URL, instance name, client identity, folders, service account and
 * connection-string parts. When the wizard validates this step, WizardValidatingStep marks each
 * problem on the ErrorProvider and sets e.Error from the total error count.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using EPiServer.Install;
using EPiServer.Install.UI;
using EPiServer.Install.WebServer;

namespace QuasaRo.Installation.Full
{
    /// <summary>
    /// The public properties mirror the text boxes and radio buttons directly, or hold values
    /// discovered while an upgrade target is being read.
    /// </summary>
    public class ConfigPage : System.Windows.Forms.UserControl, QuasaRo.Installation.Core.ICoreConfigPage
    {
        #region InteractiveFields
        /// <summary>
        /// Built in the constructor around ErrorProvider; each ValidateNotEmpty call returns a
        /// count that is added to the running error total.
        /// </summary>
        protected EPiServer.Install.UI.InputValidator _validator;
        /// <summary>
        /// Assigned in ConfigPageLoad, so the upgrade paths in cbSitePath_SelectedValueChanged and
        /// WizardValidatingStep depend on Load having run first.
        /// </summary>
        private QuasaRo.Installation.Common.InstallationHelper _installationHelper = null;
        private QuasaRo.Installation.Common.IvWizardBase _wizard = null;
        /// <summary>
        /// Holds only the complete installations; the selection handler looks up the IvSiteInfo of
        /// the selected site by reference here.
        /// </summary>
        private System.Collections.Generic.List<IvSiteInfo> _siteInfoList = null;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label lblInstanceName;
        private System.Windows.Forms.Label lblServiceUrl;
        private System.Windows.Forms.Label lblPort;
        private System.Windows.Forms.Label lblServiceUser;
        private System.Windows.Forms.Label lblServiceUserPassword;
        private System.Windows.Forms.TextBox txtInstanceName;
        private System.Windows.Forms.TextBox txtServiceUrl;
        private System.Windows.Forms.TextBox txtPort;
        private System.Windows.Forms.TextBox txtServiceUserOtherAccount;
        private System.Windows.Forms.TextBox txtServiceUserPasswordOtherAccount;
        private System.Windows.Forms.GroupBox gpQuasaRoCoreInstance;
        private System.Windows.Forms.GroupBox gpServiceUserSettings;
        private System.Windows.Forms.RadioButton rbServiceUserOtherAccount;
        private System.Windows.Forms.GroupBox gpSDKUserSettings;
        private System.Windows.Forms.TextBox txtSdkUserPassword;
        private System.Windows.Forms.TextBox txtSdkUser;
        private System.Windows.Forms.Label lblSdkUserPassword;
        private System.Windows.Forms.Label lblSDKUser;
        private System.Windows.Forms.RadioButton rbServerUserNetworkService;
        private System.Windows.Forms.ErrorProvider ErrorProvider;
        private System.Windows.Forms.RadioButton rbIpAddressUseSpecified;
        private System.Windows.Forms.Label lblIpAddress;
        private System.Windows.Forms.RadioButton rbIpAddressUseAll;
        private System.Windows.Forms.TextBox txtIpAddressSpecified;
        private System.Windows.Forms.GroupBox gbEpiServerSiteSettings;
        private QuasaRo.Installation.Common.VersionedItemSelector cbSitePath;
        private System.Windows.Forms.Label lblSitePath;
        #endregion

        #region InteractiveProperies

        /// <summary>
        /// Yields null when the placeholder entry or any non-WebApplication item is selected.
        /// </summary>
        public EPiServer.Install.WebServer.WebApplication CurrentEpiSite
        {
            get { return this.cbSitePath.SelectedItem as EPiServer.Install.WebServer.WebApplication; }
        }

        /// <summary>
        /// Dereferences CurrentEpiSite, so a real site must be selected; a new helper is created on
        /// every read.
        /// </summary>
        public Microsoft.Web.Administration.ApplicationPool CurrentIISAppPool
        {
            get
            {
                return new QuasaRo.Installation.Common.InstallationHelper().GetIISApplicationPoolByName(this.CurrentEpiSite.AppPoolName);
            }
        }

        /// <summary>
        /// These four are filled only on the upgrade path, from the core's connection string. They
        /// are reset to null on every selection change, and validation counts each one still null
        /// as an error during an upgrade.
        /// </summary>
        public string DbServerName
        {
            get;
            private set;
        }
        public string DatabaseName
        {
            get;
            private set;
        }
        public string ProductLoginName
        {
            get;
            private set;
        }
        public string ProductLoginPassword
        {
            get;
            private set;
        }

        public string InstanceName
        {
            get { return this.txtInstanceName.Text; }
            set { this.txtInstanceName.Text = value; }
        }
        public string IpAddressSpecified
        {
            get { return this.txtIpAddressSpecified.Text; }
        }
        public bool IpAddressUseAll
        {
            get { return this.rbIpAddressUseAll.Checked; }
        }
        /// <summary>
        /// ApiKey and ApiSecret read and write the client identity username and password boxes.
        /// </summary>
        public string ApiKey
        {
            get { return this.txtSdkUser.Text; }
            set { this.txtSdkUser.Text = value; }
        }
        public bool IsServerUserNetworkService
        {
            get { return this.rbServerUserNetworkService.Checked; }
        }
        public string ServiceUrl
        {
            get { return this.txtServiceUrl.Text; }
            set { this.txtServiceUrl.Text = value; }
        }
        public string Port
        {
            get { return this.txtPort.Text; }
            set { this.txtPort.Text = value; }
        }
        /// <summary>
        /// Despite its name, this returns the account name typed for the other-account option, not
        /// a flag.
        /// </summary>
        public string IsServiceUserOtherAccount
        {
            get { return this.txtServiceUserOtherAccount.Text; }
            set { this.txtServiceUserOtherAccount.Text = value; }
        }
        public string ServiceUserPasswordOtherAccount
        {
            get { return this.txtServiceUserPasswordOtherAccount.Text; }
            set { this.txtServiceUserPasswordOtherAccount.Text = value; }
        }
        public string ApiSecret
        {
            get { return this.txtSdkUserPassword.Text; }
            set { this.txtSdkUserPassword.Text = value; }
        }

        /// <summary>
        /// Set on the upgrade path from the core's config file; unlike the four database
        /// properties, these are not reset when the selection changes.
        /// </summary>
        public string DiskStorageFolder
        {
            get;
            set;
        }

        public string UploadFolder
        {
            get;
            set;
        }

        public string ZipArchiveFolder
        {
            get;
            set;
        }

        public string IvAdministratorIdentity
        {
            get;
            set;
        }
        #endregion

        #region InteractiveMethods
        /// <summary>
        /// InitializeComponent must run first so that ErrorProvider exists before InputValidator
        /// wraps it; subscribing to ValidatingStep is what hooks this page into the wizard's step
        /// checks.
        /// </summary>
        public ConfigPage(QuasaRo.Installation.Common.IvWizardBase wizard)
        {
            InitializeComponent();
            this._wizard = wizard;
            wizard.ValidatingStep += WizardValidatingStep;
            this._validator = new InputValidator(this.ErrorProvider);
        }

        private void ConfigPageLoad(object sender, EventArgs e)
        {
            this._installationHelper = new QuasaRo.Installation.Common.InstallationHelper();
            var epiSites = this._installationHelper.GetValidEpiApplications();

            // The placeholder carries a null item, so selecting it makes CurrentEpiSite null and
            // the selection handler forces the action to None.
            this.cbSitePath.AddItem(null, "< -- Select target site -- >", null);

            List<IvSiteInfo> all = epiSites.ConvertAll(
                delegate(EPiServer.Install.WebServer.WebApplication s)
                {
                    // Each wrapper takes the site name, and SetQuasaRoVersion is called on it
                    // before the PartialInstallation filter below runs.
                    var info = new IvSiteInfo(s) { Name = s.SiteName };
                    info.SetQuasaRoVersion();
                    return info;
                }
            );

            this._siteInfoList = all.FindAll(delegate(IvSiteInfo item) { return item.PartialInstallation == false; });

            // The identity ConvertAll only upcasts each IvSiteInfo to VersionedItem, because
            // AddItemRange takes a list of that type.
            this.cbSitePath.AddItemRange(this._siteInfoList.ConvertAll<QuasaRo.Installation.Common.VersionedItem>(
                    delegate(IvSiteInfo input) { return input; }
                )
            );

            if (this.cbSitePath.Count > 0)
                this.cbSitePath.SelectedIndex = 0;
        }

        /// <summary>
        /// Runs for every wizard step but acts only when this page is current. Errors accumulate in
        /// errCount, and e.Error is true when the total is above zero.
        /// </summary>
        private void WizardValidatingStep(object sender, EPiServer.Install.UI.StepValidationEventArgs e)
        {
            if (this == e.CurrentPage)
            {
                // Clears markers from the previous attempt so only current problems are shown.
                this.ErrorProvider.Clear();
                var errCount = 0;
                var hlp = new QuasaRo.Installation.Common.InstallationHelper();

                // The client identity is required for every action; the account fields are
                // required only when the other-account option is checked.
                errCount += this._validator.ValidateNotEmpty(this.txtSdkUser) + this._validator.ValidateNotEmpty(this.txtSdkUserPassword);
                if (this.rbServiceUserOtherAccount.Checked)
                    errCount += this._validator.ValidateNotEmpty(this.txtServiceUserOtherAccount) +
                                this._validator.ValidateNotEmpty(this.txtServiceUserPasswordOtherAccount);

                errCount += this._validator.ValidateNotEmpty(this.txtInstanceName);
                errCount += this._validator.ValidateNotEmpty(this.txtPort);
                errCount += this._validator.ValidateNotEmpty(this.txtServiceUrl);

                // A field holding only the scheme prefix counts as empty, even though
                // ValidateNotEmpty passes it.
                if (this.txtServiceUrl.Text == @"https://")
                {
                    this.ErrorProvider.SetError(this.txtServiceUrl, Resources.ValueRequired);
                    errCount++;
                }

                Uri serviceUri = new Uri("http://0.0.0.0");
                try { serviceUri = new Uri(string.Format(@"{0}:{1}", this.txtServiceUrl.Text, this.txtPort.Text)); }
                catch (UriFormatException) { this.ErrorProvider.SetError(this.txtServiceUrl, Resources.ValidUrlRequired); errCount++; }

                // These checks apply only to a fresh install: the service name must not exist, the
                // default instance folder built from the name must not exist, a specified IP must
                // be filled and the port must be free.
                if (this.cbSitePath.Action == QuasaRo.Installation.Common.ActionType.Install)
                {
                    if (hlp.DoesServiceExist(this.txtInstanceName.Text))
                    {
                        this.ErrorProvider.SetError(this.txtInstanceName, Resources.ServiceAlreadyExists);
                        errCount++;
                    }
                    if (Directory.Exists(string.Format(Resources.QuasaRoDefaultInstanceFolder, this.txtInstanceName.Text)))
                    {
                        this.ErrorProvider.SetError(this.txtInstanceName, Resources.FolderAlreadyExists);
                        errCount++;
                    }
                    if (this.rbIpAddressUseSpecified.Checked)
                        errCount += this._validator.ValidateNotEmpty(txtIpAddressSpecified);

                    if (hlp.IsPortInUse(this.txtPort.Text))
                    {
                        this.ErrorProvider.SetError(this.txtPort, Resources.PortIsInUse);
                        errCount++;
                    }
                }

                // If the selection is not a WebApplication, the method returns at once with
                // e.Error set, skipping the upgrade checks and the final count.
                errCount += this.cbSitePath.ValidateSelectedItem(this.ErrorProvider);
                if (!(this.cbSitePath.SelectedItem is EPiServer.Install.WebServer.WebApplication))
                {
                    this.ErrorProvider.SetError(this.cbSitePath, Resources.ValueRequired);
                    e.Error = true;
                    return;
                }

                // tmpErrCount snapshots the total so that one connection-string message is shown
                // however many parts are missing. Example: errCount 0 with a null DatabaseName and
                // a null ProductLoginPassword gives 2, and the message appears once.
                if (this.cbSitePath.Action == QuasaRo.Installation.Common.ActionType.Upgrade)
                {
                    int tmpErrCount = errCount;
                    errCount = errCount + (this.DbServerName == null ? 1 : 0);
                    errCount = errCount + (this.DatabaseName == null ? 1 : 0);
                    errCount = errCount + (this.ProductLoginName == null ? 1 : 0);
                    errCount = errCount + (this.ProductLoginPassword == null ? 1 : 0);

                    if (tmpErrCount < errCount)
                        this.ErrorProvider.SetError(this.cbSitePath, "Error parsing the connection string.");

                    tmpErrCount = errCount;
                    // A false from IsCoreLocal adds an error and a message. If the call throws,
                    // only tmpErrCount rises, so the comparison below fails and neither an error
                    // nor a message results. After a failed URL parse, serviceUri is still the
                    // fixed address.
                    try { errCount += this._installationHelper.IsCoreLocal(serviceUri) ? 0 : 1; }
                    catch (Exception) { tmpErrCount++; }
                    
                    if (tmpErrCount < errCount)
                        this.ErrorProvider.SetError(this.cbSitePath, "Full uppgrade is not allowed for External Core instances.");
                }

                e.Error = errCount > 0;
            }
        }

        /// <summary>
        /// The account fields become editable only for Install; during an upgrade the account read
        /// from the existing service stays read-only.
        /// </summary>
        private void rbServiceUserOtherAccount_CheckedChanged(object sender, EventArgs e)
        {
            this.txtServiceUserOtherAccount.Enabled = this.cbSitePath.Action == QuasaRo.Installation.Common.ActionType.Install;
            this.txtServiceUserPasswordOtherAccount.Enabled = this.cbSitePath.Action == QuasaRo.Installation.Common.ActionType.Install;
        }

        private void rbServerUserNetworkService_CheckedChanged(object sender, EventArgs e)
        {
            this.txtServiceUserOtherAccount.Enabled = false;
            this.txtServiceUserPasswordOtherAccount.Enabled = false;
        }

        /// <summary>
        /// Sets the wizard action from the selector's per-item action, then fills the fields to
        /// match it. On an upgrade, a missing configuration file can downgrade the action to None.
        /// </summary>
        private void cbSitePath_SelectedValueChanged(object sender, EventArgs e)
        {
            this.ErrorProvider.Clear();
            _wizard.WizardAction = this.cbSitePath.Action;
            // One chained assignment enables every input unless the action is Upgrade, so an
            // upgrade keeps the values read from the existing installation.
            this.txtInstanceName.Enabled = this.txtServiceUrl.Enabled = this.txtIpAddressSpecified.Enabled =
                this.txtPort.Enabled = this.txtSdkUser.Enabled = this.txtSdkUserPassword.Enabled =
                this.rbIpAddressUseAll.Enabled = this.rbIpAddressUseSpecified.Enabled = this.rbServerUserNetworkService.Enabled =
                this.rbServiceUserOtherAccount.Enabled = this.cbSitePath.Action != QuasaRo.Installation.Common.ActionType.Upgrade;
            // Prevents database values from a previously selected site from carrying over to the
            // new one.
            this.DbServerName = this.DatabaseName = this.ProductLoginName = this.ProductLoginPassword = null;
            if (this.CurrentEpiSite == null)
            {
                this.cbSitePath.OverrideSelectedItemAction(QuasaRo.Installation.Common.ActionType.None);
                return;
            }

            // Matches the wrapper whose Item is the same object as the selected item.
            var current = this._siteInfoList.Find(delegate(IvSiteInfo info) { return info.Item == this.cbSitePath.SelectedItem; });

            if (this.cbSitePath.Action == QuasaRo.Installation.Common.ActionType.Install)
            {
                this.txtPort.Text = Resources.DefaulQuasaRoCorePort;
                this.txtInstanceName.Text = Resources.DefaulQuasaRoInstanceName;
                this.txtServiceUrl.Text = this.CurrentEpiSite != null ? string.Format("https://{0}", this.CurrentEpiSite.SiteUrl.Host).TrimEnd('/') : "";
                this.txtSdkUser.Text = this.txtSdkUserPassword.Text = string.Empty;
            }
            else if (this.cbSitePath.Action == QuasaRo.Installation.Common.ActionType.Upgrade)
            {
                if (!string.IsNullOrEmpty(current.ServiceUrl))
                {
                    Uri url = new Uri(current.ServiceUrl);
                    this.txtPort.Text = url.Port.ToString(CultureInfo.InvariantCulture);
                    this.txtServiceUrl.Text = url.Scheme + "://" + url.Host;
                }

                string uiPath = Path.Combine(QuasaRo.Installation.Common.InstallationHelper.UiBasePath, this.CurrentEpiSite.SiteName);

                try
                {
                    // If any of these three reads throws FileNotFoundException, the remaining ones
                    // are skipped and the catch decides how to continue.
                    this.txtInstanceName.Text = this._installationHelper.ExtractInstanceName(current.CoreService.ServiceName);
                    this.txtSdkUser.Text = this._installationHelper.GetConfiguredSdkIdentityForUi(uiPath, "QuasaRo.Client.config");
                    this.txtSdkUserPassword.Text = this._installationHelper.GetConfiguredSdkPasswordForUi(uiPath, "QuasaRo.Client.config");
                }
                catch (FileNotFoundException)
                {
                    // When the instance name was found but the SDK user was not, the SDK fields
                    // are enabled for manual entry with a warning. Otherwise the action drops to
                    // None, the wizard is told and the handler stops.
                    if (!string.IsNullOrEmpty(this.txtInstanceName.Text) && string.IsNullOrEmpty(this.txtSdkUser.Text))
                    {
                        this.txtSdkUser.Enabled = this.txtSdkUserPassword.Enabled = true;
                        this._installationHelper.ReportException(QuasaRo.Installation.Common.IvReportReason.IvWarning_IdpEnterManualSdkUser);
                    }
                    else
                    {
                        this.cbSitePath.OverrideSelectedItemAction(QuasaRo.Installation.Common.ActionType.None);
                        this._wizard.WizardAction = this.cbSitePath.Action;
                        this._installationHelper.ReportException(QuasaRo.Installation.Common.IvReportReason.IvError_ConfigurationFileMissing);
                        return;
                    }
                }

                try
                {
                    // A missing core config file is ignored here, leaving these three folder
                    // properties unchanged.
                    this.ZipArchiveFolder = this._installationHelper.GetZipArchiveFolderForCore(current.CorePath, "QuasaRo.Core.Host.exe.config");
                    this.UploadFolder = this._installationHelper.GetUploadFolderForCore(current.CorePath, "QuasaRo.Core.Host.exe.config");
                    this.DiskStorageFolder = this._installationHelper.GetDiskStorageFolderForCore(current.CorePath, "QuasaRo.Core.Host.exe.config");
                }
                catch (FileNotFoundException) { }

                string currUser = this._installationHelper.GetCoreServiceUser(current.CoreService.ServiceName);
                // The comparison ignores case and any domain prefix. Example: "NT
                // AUTHORITY\NetworkService" ends with "NETWORKSERVICE" and selects the Network
                // Service option.
                if (currUser.ToUpper().EndsWith("NETWORKSERVICE"))
                {
                    this.txtServiceUserOtherAccount.Text = this.txtServiceUserPasswordOtherAccount.Text = string.Empty;
                    this.rbServerUserNetworkService.Checked = true;
                }
                else
                {
                    this.txtServiceUserOtherAccount.Text = currUser;
                    this.txtServiceUserPasswordOtherAccount.Text = "not_the_real_password";
                    this.rbServiceUserOtherAccount.Checked = true;
                }

                try
                {
                    // Each value falls back to its alternative key when the first lookup yields
                    // null. Example: "Server=db1;Database=app" gives DbServerName "db1" and
                    // DatabaseName "app".
                    var connStr = this._installationHelper.GetConfiguredConnectionStringForCore(current.CorePath, "QuasaRo.Core.Host.exe.config");
                    this.DbServerName = this._installationHelper.ExtractValueFromConnectionString(connStr, "Data Source") ?? this._installationHelper.ExtractValueFromConnectionString(connStr, "Server");
                    this.DatabaseName = this._installationHelper.ExtractValueFromConnectionString(connStr, "Initial Catalog") ?? this._installationHelper.ExtractValueFromConnectionString(connStr, "Database");
                    this.ProductLoginName = this._installationHelper.ExtractValueFromConnectionString(connStr, "User ID") ?? this._installationHelper.ExtractValueFromConnectionString(connStr, "UID");
                    this.ProductLoginPassword = this._installationHelper.ExtractValueFromConnectionString(connStr, "Password");
                }
                catch (System.IO.FileNotFoundException)
                {
                    // A missing file makes the action None. Any other exception is swallowed,
                    // leaving the properties null, and validation then counts each null one as an
                    // error.
                    this.cbSitePath.OverrideSelectedItemAction(QuasaRo.Installation.Common.ActionType.None);
                    this._wizard.WizardAction = this.cbSitePath.Action;
                    this._installationHelper.ReportException(QuasaRo.Installation.Common.IvReportReason.IvError_ConfigurationFileMissing);
                }
                catch (Exception) { }

                // A mixed installation can still be upgraded, but the user is shown the installed
                // Core and Ui versions first.
                if (current.MixedInstallation)
                {
                    string msg = string.Format("You are about to upgrade an installation with mixed versions to version {0}."
                                                + "\r\n Installed versions before upgrade:\r\n\r\n Core: {1}\r\n      Ui: {2}\r\n", this.cbSitePath.CurrentVersion, current.CoreVersion, current.UiVersion);
                    MessageBox.Show(msg, "Warning - Upgrading mixed versions", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else if (current.MixedInstallation)
            {
                // Reached when the action is neither Install nor Upgrade. The message lists only
                // the components whose installed version is higher than the selector's
                // CurrentVersion.
                string msg = string.Format("You can not upgrade this installation to version {0}, since the following components can't be upgraded:\r\n", this.cbSitePath.CurrentVersion);
                if (this.cbSitePath.CurrentVersion.CompareTo(current.CoreVersion) < 0)
                    msg += string.Format("\r\n Core: {0}", current.CoreVersion);
                if (this.cbSitePath.CurrentVersion.CompareTo(current.UiVersion) < 0)
                    msg += string.Format("\r\n      Ui: {0}", current.UiVersion);
                msg += "\r\n\r\nPlease make a step-by-step installation instead.";
                MessageBox.Show(msg, "Error - Upgrade impossible", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// The two IP handlers enable the address box only while Specified is chosen.
        /// </summary>
        private void rbIpAddressUseSpecified_CheckedChanged(object sender, EventArgs e)
        {
            this.txtIpAddressSpecified.Enabled = true;
        }

        private void rbIpAddressUseAll_CheckedChanged(object sender, EventArgs e)
        {
            this.txtIpAddressSpecified.Enabled = false;
        }
        #endregion

        #region InteractiveMethodsUnderTheFold
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components owns the ErrorProvider created in InitializeComponent, so disposing it
            // releases the provider too.
            if (disposing)
            {
                if (components != null) components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblInstanceName = new System.Windows.Forms.Label();
            this.txtInstanceName = new System.Windows.Forms.TextBox();
            this.lblServiceUrl = new System.Windows.Forms.Label();
            this.txtServiceUrl = new System.Windows.Forms.TextBox();
            this.lblPort = new System.Windows.Forms.Label();
            this.txtPort = new System.Windows.Forms.TextBox();
            this.lblServiceUser = new System.Windows.Forms.Label();
            this.txtServiceUserOtherAccount = new System.Windows.Forms.TextBox();
            this.lblServiceUserPassword = new System.Windows.Forms.Label();
            this.txtServiceUserPasswordOtherAccount = new System.Windows.Forms.TextBox();
            this.gpQuasaRoCoreInstance = new System.Windows.Forms.GroupBox();
            this.txtIpAddressSpecified = new System.Windows.Forms.TextBox();
            this.rbIpAddressUseSpecified = new System.Windows.Forms.RadioButton();
            this.lblIpAddress = new System.Windows.Forms.Label();
            this.rbIpAddressUseAll = new System.Windows.Forms.RadioButton();
            this.gpServiceUserSettings = new System.Windows.Forms.GroupBox();
            this.rbServiceUserOtherAccount = new System.Windows.Forms.RadioButton();
            this.rbServerUserNetworkService = new System.Windows.Forms.RadioButton();
            this.gpSDKUserSettings = new System.Windows.Forms.GroupBox();
            this.txtSdkUserPassword = new System.Windows.Forms.TextBox();
            this.txtSdkUser = new System.Windows.Forms.TextBox();
            this.lblSdkUserPassword = new System.Windows.Forms.Label();
            this.lblSDKUser = new System.Windows.Forms.Label();
            this.ErrorProvider = new System.Windows.Forms.ErrorProvider(this.components);
            this.gbEpiServerSiteSettings = new System.Windows.Forms.GroupBox();
            this.lblSitePath = new System.Windows.Forms.Label();
            this.cbSitePath = new QuasaRo.Installation.Common.VersionedItemSelector();
            this.gpQuasaRoCoreInstance.SuspendLayout();
            this.gpServiceUserSettings.SuspendLayout();
            this.gpSDKUserSettings.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize) (this.ErrorProvider)).BeginInit();
            this.gbEpiServerSiteSettings.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblInstanceName
            // 
            this.lblInstanceName.AutoSize = true;
            this.lblInstanceName.Location = new System.Drawing.Point(17, 29);
            this.lblInstanceName.Name = "lblInstanceName";
            this.lblInstanceName.Size = new System.Drawing.Size(82, 13);
            this.lblInstanceName.TabIndex = 0;
            this.lblInstanceName.Text = "Instance Name:";
            // 
            // txtInstanceName
            // 
            this.txtInstanceName.Location = new System.Drawing.Point(163, 26);
            this.txtInstanceName.Name = "txtInstanceName";
            this.txtInstanceName.Size = new System.Drawing.Size(387, 20);
            this.txtInstanceName.TabIndex = 1;
            // 
            // lblServiceUrl
            // 
            this.lblServiceUrl.AutoSize = true;
            this.lblServiceUrl.Location = new System.Drawing.Point(17, 56);
            this.lblServiceUrl.Name = "lblServiceUrl";
            this.lblServiceUrl.Size = new System.Drawing.Size(62, 13);
            this.lblServiceUrl.TabIndex = 4;
            this.lblServiceUrl.Text = "Service Url:";
            // 
            // txtServiceUrl
            // 
            this.txtServiceUrl.Location = new System.Drawing.Point(163, 56);
            this.txtServiceUrl.Name = "txtServiceUrl";
            this.txtServiceUrl.Size = new System.Drawing.Size(271, 20);
            this.txtServiceUrl.TabIndex = 3;
            // 
            // lblPort
            // 
            this.lblPort.AutoSize = true;
            this.lblPort.Location = new System.Drawing.Point(452, 59);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new System.Drawing.Size(29, 13);
            this.lblPort.TabIndex = 4;
            this.lblPort.Text = "Port:";
            // 
            // txtPort
            // 
            this.txtPort.Location = new System.Drawing.Point(487, 56);
            this.txtPort.Name = "txtPort";
            this.txtPort.Size = new System.Drawing.Size(63, 20);
            this.txtPort.TabIndex = 4;
            // 
            // lblServiceUser
            // 
            this.lblServiceUser.AutoSize = true;
            this.lblServiceUser.Location = new System.Drawing.Point(27, 81);
            this.lblServiceUser.Name = "lblServiceUser";
            this.lblServiceUser.Size = new System.Drawing.Size(71, 13);
            this.lblServiceUser.TabIndex = 4;
            this.lblServiceUser.Text = "Service User:";
            // 
            // txtServiceUserOtherAccount
            // 
            this.txtServiceUserOtherAccount.Enabled = false;
            this.txtServiceUserOtherAccount.Location = new System.Drawing.Point(166, 78);
            this.txtServiceUserOtherAccount.Name = "txtServiceUserOtherAccount";
            this.txtServiceUserOtherAccount.Size = new System.Drawing.Size(198, 20);
            this.txtServiceUserOtherAccount.TabIndex = 10;
            // 
            // lblServiceUserPassword
            // 
            this.lblServiceUserPassword.AutoSize = true;
            this.lblServiceUserPassword.Location = new System.Drawing.Point(27, 111);
            this.lblServiceUserPassword.Name = "lblServiceUserPassword";
            this.lblServiceUserPassword.Size = new System.Drawing.Size(120, 13);
            this.lblServiceUserPassword.TabIndex = 4;
            this.lblServiceUserPassword.Text = "Service User Password:";
            // 
            // txtServiceUserPasswordOtherAccount
            // 
            this.txtServiceUserPasswordOtherAccount.Enabled = false;
            this.txtServiceUserPasswordOtherAccount.Location = new System.Drawing.Point(166, 108);
            this.txtServiceUserPasswordOtherAccount.Name = "txtServiceUserPasswordOtherAccount";
            this.txtServiceUserPasswordOtherAccount.Size = new System.Drawing.Size(198, 20);
            this.txtServiceUserPasswordOtherAccount.TabIndex = 11;
            this.txtServiceUserPasswordOtherAccount.UseSystemPasswordChar = true;
            // 
            // gpQuasaRoCoreInstance
            // 
            this.gpQuasaRoCoreInstance.Controls.Add(this.txtIpAddressSpecified);
            this.gpQuasaRoCoreInstance.Controls.Add(this.rbIpAddressUseSpecified);
            this.gpQuasaRoCoreInstance.Controls.Add(this.lblIpAddress);
            this.gpQuasaRoCoreInstance.Controls.Add(this.rbIpAddressUseAll);
            this.gpQuasaRoCoreInstance.Controls.Add(this.lblPort);
            this.gpQuasaRoCoreInstance.Controls.Add(this.txtPort);
            this.gpQuasaRoCoreInstance.Controls.Add(this.txtServiceUrl);
            this.gpQuasaRoCoreInstance.Controls.Add(this.lblServiceUrl);
            this.gpQuasaRoCoreInstance.Controls.Add(this.lblInstanceName);
            this.gpQuasaRoCoreInstance.Controls.Add(this.txtInstanceName);
            this.gpQuasaRoCoreInstance.Location = new System.Drawing.Point(7, 85);
            this.gpQuasaRoCoreInstance.Name = "gpQuasaRoCoreInstance";
            this.gpQuasaRoCoreInstance.Size = new System.Drawing.Size(579, 124);
            this.gpQuasaRoCoreInstance.TabIndex = 6;
            this.gpQuasaRoCoreInstance.TabStop = false;
            this.gpQuasaRoCoreInstance.Text = "QuasaRo Settings";
            // 
            // txtIpAddressSpecified
            // 
            this.txtIpAddressSpecified.Enabled = false;
            this.txtIpAddressSpecified.Location = new System.Drawing.Point(316, 90);
            this.txtIpAddressSpecified.Name = "txtIpAddressSpecified";
            this.txtIpAddressSpecified.Size = new System.Drawing.Size(117, 20);
            this.txtIpAddressSpecified.TabIndex = 7;
            // 
            // rbIpAddressUseSpecified
            // 
            this.rbIpAddressUseSpecified.AutoSize = true;
            this.rbIpAddressUseSpecified.Location = new System.Drawing.Point(241, 91);
            this.rbIpAddressUseSpecified.Name = "rbIpAddressUseSpecified";
            this.rbIpAddressUseSpecified.Size = new System.Drawing.Size(69, 17);
            this.rbIpAddressUseSpecified.TabIndex = 6;
            this.rbIpAddressUseSpecified.Text = "Specified";
            this.rbIpAddressUseSpecified.UseVisualStyleBackColor = true;
            this.rbIpAddressUseSpecified.CheckedChanged += new System.EventHandler(this.rbIpAddressUseSpecified_CheckedChanged);
            // 
            // lblIpAddress
            // 
            this.lblIpAddress.AutoSize = true;
            this.lblIpAddress.Location = new System.Drawing.Point(17, 93);
            this.lblIpAddress.Name = "lblIpAddress";
            this.lblIpAddress.Size = new System.Drawing.Size(115, 13);
            this.lblIpAddress.TabIndex = 6;
            this.lblIpAddress.Text = "IP Address for Service:";
            // 
            // rbIpAddressUseAll
            // 
            this.rbIpAddressUseAll.AutoSize = true;
            this.rbIpAddressUseAll.Checked = true;
            this.rbIpAddressUseAll.Location = new System.Drawing.Point(164, 91);
            this.rbIpAddressUseAll.Name = "rbIpAddressUseAll";
            this.rbIpAddressUseAll.Size = new System.Drawing.Size(71, 17);
            this.rbIpAddressUseAll.TabIndex = 5;
            this.rbIpAddressUseAll.TabStop = true;
            this.rbIpAddressUseAll.Text = "Use All (*)";
            this.rbIpAddressUseAll.UseVisualStyleBackColor = true;
            this.rbIpAddressUseAll.CheckedChanged += new System.EventHandler(this.rbIpAddressUseAll_CheckedChanged);
            // 
            // gpServiceUserSettings
            // 
            this.gpServiceUserSettings.Controls.Add(this.rbServiceUserOtherAccount);
            this.gpServiceUserSettings.Controls.Add(this.rbServerUserNetworkService);
            this.gpServiceUserSettings.Controls.Add(this.txtServiceUserPasswordOtherAccount);
            this.gpServiceUserSettings.Controls.Add(this.txtServiceUserOtherAccount);
            this.gpServiceUserSettings.Controls.Add(this.lblServiceUserPassword);
            this.gpServiceUserSettings.Controls.Add(this.lblServiceUser);
            this.gpServiceUserSettings.Location = new System.Drawing.Point(7, 214);
            this.gpServiceUserSettings.Name = "gpServiceUserSettings";
            this.gpServiceUserSettings.Size = new System.Drawing.Size(579, 152);
            this.gpServiceUserSettings.TabIndex = 7;
            this.gpServiceUserSettings.TabStop = false;
            this.gpServiceUserSettings.Text = "Service User Settings";
            // 
            // rbServiceUserOtherAccount
            // 
            this.rbServiceUserOtherAccount.AutoSize = true;
            this.rbServiceUserOtherAccount.Location = new System.Drawing.Point(7, 55);
            this.rbServiceUserOtherAccount.Name = "rbServiceUserOtherAccount";
            this.rbServiceUserOtherAccount.Size = new System.Drawing.Size(94, 17);
            this.rbServiceUserOtherAccount.TabIndex = 9;
            this.rbServiceUserOtherAccount.Text = "Other Account";
            this.rbServiceUserOtherAccount.UseVisualStyleBackColor = true;
            this.rbServiceUserOtherAccount.CheckedChanged += new System.EventHandler(this.rbServiceUserOtherAccount_CheckedChanged);
            // 
            // rbServerUserNetworkService
            // 
            this.rbServerUserNetworkService.AutoSize = true;
            this.rbServerUserNetworkService.Checked = true;
            this.rbServerUserNetworkService.Location = new System.Drawing.Point(7, 31);
            this.rbServerUserNetworkService.Name = "rbServerUserNetworkService";
            this.rbServerUserNetworkService.Size = new System.Drawing.Size(104, 17);
            this.rbServerUserNetworkService.TabIndex = 8;
            this.rbServerUserNetworkService.TabStop = true;
            this.rbServerUserNetworkService.Text = "Network Service";
            this.rbServerUserNetworkService.UseVisualStyleBackColor = true;
            this.rbServerUserNetworkService.CheckedChanged += new System.EventHandler(this.rbServerUserNetworkService_CheckedChanged);
            // 
            // gpSDKUserSettings
            // 
            this.gpSDKUserSettings.Controls.Add(this.txtSdkUserPassword);
            this.gpSDKUserSettings.Controls.Add(this.txtSdkUser);
            this.gpSDKUserSettings.Controls.Add(this.lblSdkUserPassword);
            this.gpSDKUserSettings.Controls.Add(this.lblSDKUser);
            this.gpSDKUserSettings.Location = new System.Drawing.Point(7, 372);
            this.gpSDKUserSettings.Name = "gpSDKUserSettings";
            this.gpSDKUserSettings.Size = new System.Drawing.Size(579, 105);
            this.gpSDKUserSettings.TabIndex = 8;
            this.gpSDKUserSettings.TabStop = false;
            this.gpSDKUserSettings.Text = "Client Identity Settings";
            // 
            // txtSdkUserPassword
            // 
            this.txtSdkUserPassword.Location = new System.Drawing.Point(166, 59);
            this.txtSdkUserPassword.Name = "txtSdkUserPassword";
            this.txtSdkUserPassword.Size = new System.Drawing.Size(198, 20);
            this.txtSdkUserPassword.TabIndex = 13;
            this.txtSdkUserPassword.UseSystemPasswordChar = true;
            // 
            // txtSdkUser
            // 
            this.txtSdkUser.Location = new System.Drawing.Point(166, 29);
            this.txtSdkUser.Name = "txtSdkUser";
            this.txtSdkUser.Size = new System.Drawing.Size(198, 20);
            this.txtSdkUser.TabIndex = 12;
            // 
            // lblSdkUserPassword
            // 
            this.lblSdkUserPassword.AutoSize = true;
            this.lblSdkUserPassword.Location = new System.Drawing.Point(27, 62);
            this.lblSdkUserPassword.Name = "lblSdkUserPassword";
            this.lblSdkUserPassword.Size = new System.Drawing.Size(106, 13);
            this.lblSdkUserPassword.TabIndex = 4;
            this.lblSdkUserPassword.Text = "Password:";
            // 
            // lblSDKUser
            // 
            this.lblSDKUser.AutoSize = true;
            this.lblSDKUser.Location = new System.Drawing.Point(27, 32);
            this.lblSDKUser.Name = "lblSDKUser";
            this.lblSDKUser.Size = new System.Drawing.Size(57, 13);
            this.lblSDKUser.TabIndex = 4;
            this.lblSDKUser.Text = "Username:";
            // 
            // ErrorProvider
            // 
            this.ErrorProvider.ContainerControl = this;
            // 
            // gbEpiServerSiteSettings
            // 
            this.gbEpiServerSiteSettings.Controls.Add(this.cbSitePath);
            this.gbEpiServerSiteSettings.Controls.Add(this.lblSitePath);
            this.gbEpiServerSiteSettings.Location = new System.Drawing.Point(7, 3);
            this.gbEpiServerSiteSettings.Name = "gbEpiServerSiteSettings";
            this.gbEpiServerSiteSettings.Size = new System.Drawing.Size(579, 76);
            this.gbEpiServerSiteSettings.TabIndex = 11;
            this.gbEpiServerSiteSettings.TabStop = false;
            this.gbEpiServerSiteSettings.Text = "EPi Server Site settings";
            // 
            // lblSitePath
            // 
            this.lblSitePath.AutoSize = true;
            this.lblSitePath.Location = new System.Drawing.Point(26, 39);
            this.lblSitePath.Name = "lblSitePath";
            this.lblSitePath.Size = new System.Drawing.Size(106, 13);
            this.lblSitePath.TabIndex = 2;
            this.lblSitePath.Text = "EPi Server Site Path:";
            // 
            // cbSitePath
            // 
            this.cbSitePath.Location = new System.Drawing.Point(163, 10);
            this.cbSitePath.Name = "cbSitePath";
            this.cbSitePath.SelectedIndex = -1;
            this.cbSitePath.SelectedItem = null;
            this.cbSitePath.Size = new System.Drawing.Size(387, 47);
            this.cbSitePath.TabIndex = 3;
            this.cbSitePath.SelectedValueChanged += new System.EventHandler(this.cbSitePath_SelectedValueChanged);
            // 
            // ConfigPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.gbEpiServerSiteSettings);
            this.Controls.Add(this.gpSDKUserSettings);
            this.Controls.Add(this.gpQuasaRoCoreInstance);
            this.Controls.Add(this.gpServiceUserSettings);
            this.Name = "ConfigPage";
            this.Size = new System.Drawing.Size(600, 489);
            this.Load += new System.EventHandler(this.ConfigPageLoad);
            this.gpQuasaRoCoreInstance.ResumeLayout(false);
            this.gpQuasaRoCoreInstance.PerformLayout();
            this.gpServiceUserSettings.ResumeLayout(false);
            this.gpServiceUserSettings.PerformLayout();
            this.gpSDKUserSettings.ResumeLayout(false);
            this.gpSDKUserSettings.PerformLayout();
            ((System.ComponentModel.ISupportInitialize) (this.ErrorProvider)).EndInit();
            this.gbEpiServerSiteSettings.ResumeLayout(false);
            this.gbEpiServerSiteSettings.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
