/*
 * Collects the settings for installing a new core service instance or upgrading an installed one,
 * as one page of an installation wizard. On load, a selector gets a "new instance" entry first and
 * then the installed core instances found by the helper. Choosing an entry decides which fields
 * can be edited and sets the wizard's action. For an installed service it also reads the URL,
 * port, connection-string parts and folders from that service's config file. When the wizard
 * validates a step, the handler acts only for this page: it counts errors, marks each one on the
 * ErrorProvider, and reports failure through e.Error.
 */
using System;
using System.IO;

namespace QuasaRo.Installation.Core
{
    using System.Drawing;
    using System.ServiceProcess;
    using System.Windows.Forms;
    using EPiServer.Install.UI;
    using QuasaRo.Installation.Common;

    /// <summary>
    /// Installation settings page.
    /// </summary>
    public class ConfigPage : UserControl, ICoreConfigPage
    {
        /// <summary>
        /// The wizard for this page.
        /// </summary>
        private readonly IvWizardBase _wizard;

        /// <summary>
        /// Instantiate a new ConfigPage with the specified wizard.
        /// </summary>
        /// <param name="wizard">The wizard to be associated with.</param>
        public ConfigPage(IvWizardBase wizard)
        {
            // Must run first, because it creates every control, including the ErrorProvider that
            // the validator below wraps.
            this.InitializeComponent();
            this._wizard = wizard;

            // The handler is called for every page the wizard validates, so it checks for itself
            // whether this page is the current one.
            wizard.ValidatingStep += this.WizardValidatingStep;

            // The validator shares the page's ErrorProvider, so its marks and those set directly
            // in the handler show together and are all removed by one Clear call.
            this.Validator = new InputValidator(this.ErrorProvider);

            // This default may be replaced when Load selects the first selector entry and the
            // selection handler fills the fields.
            this.txtInstanceName.Text = Resources.DefaulQuasaRoInstanceName;
        }

        /// <summary>
        /// Handles the validating step event of the wizard.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void WizardValidatingStep(object sender, StepValidationEventArgs e)
        {
            // Pages other than this one are left for their own handlers.
            if (this != e.CurrentPage)
            {
                return;
            }

            // Removes marks from the previous pass, so only this pass's errors are shown.
            this.ErrorProvider.Clear();
            int validationErrors = 0;
            var installationHelper = new InstallationHelper();

            // These checks apply only to a new install: the name, folder and port must be free,
            // because an upgrade keeps the existing service's settings.
            if (this.cbCoreSelector.Action == ActionType.Install)
            {
                // An account and password are needed only for "Other Account"; Network Service
                // needs no credentials.
                if (this.rbServiceUserOtherAccount.Checked)
                {
                    validationErrors += this.Validator.ValidateNotEmpty(this.txtServiceUserOtherAccount);
                    validationErrors += this.Validator.ValidateNotEmpty(this.txtServiceUserPasswordOtherAccount);
                }

                // A service already registered under the typed name blocks the install.
                if (installationHelper.DoesServiceExist(this.txtInstanceName.Text))
                {
                    this.ErrorProvider.SetError(this.txtInstanceName, Resources.ServiceAlreadyExists);
                    validationErrors++;
                }

                // The folder path is made by putting the instance name into a resource format
                // string. This check also marks txtInstanceName, so its message replaces the
                // service message on the control, while the count still rises once for each check.
                var folderName = string.Format(Resources.QuasaRoDefaultInstanceFolder, this.txtInstanceName.Text);
                if (Directory.Exists(folderName))
                {
                    this.ErrorProvider.SetError(this.txtInstanceName, Resources.FolderAlreadyExists);
                    validationErrors++;
                }

                if (this.rbIpAddressUseSpecified.Checked)
                {
                    validationErrors += this.Validator.ValidateNotEmpty(this.txtIpAddressSpecified);
                }

                // The port is passed to the helper as the raw text from the box.
                if (installationHelper.IsPortInUse(this.txtPort.Text))
                {
                    this.ErrorProvider.SetError(this.txtPort, Resources.PortIsInUse);
                    validationErrors++;
                }

                validationErrors += this.Validator.ValidateNotEmpty(this.txtIvAdministrator);
            }

            // A child control reports Enabled as false while its group box is disabled, so the
            // secret is required only while the client identity group is enabled.
            if (this.txtSdkUserPassword.Enabled)
            {
                validationErrors += this.Validator.ValidateNotEmpty(this.txtSdkUserPassword);
            }

            // Leaving the default URL from the resources unchanged counts as a missing value.
            if (this.txtServiceUrl.Text == Resources.DefaultQuasaRoCoreServiceUrl)
            {
                this.ErrorProvider.SetError(this.txtServiceUrl, Resources.ValueRequired);
                validationErrors++;
            }

            // These fields are required for both install and upgrade.
            validationErrors += this.Validator.ValidateNotEmpty(this.txtInstanceName);
            validationErrors += this.Validator.ValidateNotEmpty(this.txtPort);
            validationErrors += this.Validator.ValidateNotEmpty(this.txtServiceUrl);

            try
            {
                var serviceUri = new Uri(string.Format("{0}:{1}", this.txtServiceUrl.Text, this.txtPort.Text));
                if (serviceUri.Scheme != Uri.UriSchemeHttps)
                {
                    throw new UriFormatException();
                }
            }
            catch (UriFormatException)
            {
                this.ErrorProvider.SetError(this.txtServiceUrl, Resources.ValidUrlRequired);
                validationErrors++;
            }

            // The selector checks its own choice and returns the number of errors to add.
            validationErrors += this.cbCoreSelector.ValidateSelectedItem(this.ErrorProvider);

            // For an upgrade, each connection-string part that the selection handler left null
            // adds one error; a missing password alone adds 1.
            if (this.cbCoreSelector.Action == ActionType.Upgrade)
            {
                // Records the count before these checks, so one message goes on the selector if
                // any of the four parts is missing.
                var current = validationErrors;
                validationErrors += this.DbServerName != null ? 0 : 1;
                validationErrors += this.DatabaseName != null ? 0 : 1;
                validationErrors += this.ProductLoginName != null ? 0 : 1;
                validationErrors += this.ProductLoginPassword != null ? 0 : 1;
                if (current < validationErrors)
                {
                    this.ErrorProvider.SetError(this.cbCoreSelector, "Error parsing the connection string.");
                }
            }

            // Any error counted above makes the wizard see this step as failed.
            e.Error = validationErrors > 0;
        }

            #region Properties

        /// <summary>
        /// These four values come from the selected service's connection string. They are null for
        /// a new instance, or when the config file could not be read.
        /// </summary>
        public string DbServerName { get; private set; }
        public string DatabaseName { get; private set; }
        public string ProductLoginName { get; private set; }
        public string ProductLoginPassword { get; private set; }

        /// <summary>
        /// Created in the Load handler; the selection handler depends on it, and Load creates it
        /// before it selects the first entry.
        /// </summary>
        private InstallationHelper _installationHelper;
        protected InputValidator Validator;

        public string InstanceName { get { return this.txtInstanceName.Text; } set { this.txtInstanceName.Text = value; } }

        public string IpAddressSpecified { get { return this.txtIpAddressSpecified.Text; } }
        public bool IpAddressUseAll { get { return this.rbIpAddressUseAll.Checked; } }

        /// <summary>
        /// The same fixed key is the one the selection handler looks for among the registered
        /// client identities.
        /// </summary>
        public string ApiKey { get { return "iv4sdk"; } }
        public bool IsServerUserNetworkService { get { return this.rbServerUserNetworkService.Checked; } }

        public string ServiceUrl { get { return this.txtServiceUrl.Text; } set { this.txtServiceUrl.Text = value; } }

        public string Port { get { return this.txtPort.Text; } set { this.txtPort.Text = value; } }

        /// <summary>
        /// Holds the account name text typed for "Other Account".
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

            /// <summary>
            /// The secret entered in the client identity group.
            /// </summary>
            public string ApiSecret { get { return this.txtSdkUserPassword.Text; } set { this.txtSdkUserPassword.Text = value; } }

        /// <summary>
        /// Filled only from an installed service's config file; no other shown code sets these
        /// three folders.
        /// </summary>
        public string DiskStorageFolder { get; set; }
        public string UploadFolder { get; set; }
        public string ZipArchiveFolder { get; set; }

        public string IvAdministratorIdentity { get { return this.txtIvAdministrator.Text; } set { this.txtIvAdministrator.Text = value; } }


        #endregion

        #region Event Handlers

        /// <summary>
        /// The account fields become editable only when the selector's action is Install.
        /// </summary>
        private void RbServiceUserOtherAccountCheckedChanged(object sender, EventArgs e)
        {
            this.txtServiceUserOtherAccount.Enabled = this.cbCoreSelector.Action == ActionType.Install;
            this.txtServiceUserPasswordOtherAccount.Enabled = this.cbCoreSelector.Action == ActionType.Install;
        }

        /// <summary>
        /// Network Service needs no credentials, so both account boxes are locked.
        /// </summary>
        private void RbServerUserNetworkServiceCheckedChanged(object sender, EventArgs e)
        {
            this.txtServiceUserOtherAccount.Enabled = false;
            this.txtServiceUserPasswordOtherAccount.Enabled = false;
        }

        private void RbIpAddressUseSpecifiedCheckedChanged(object sender, EventArgs e)
        {
            this.txtIpAddressSpecified.Enabled = true;
        }

        private void RbIpAddressUseAllCheckedChanged(object sender, EventArgs e)
        {
            this.txtIpAddressSpecified.Enabled = false;
        }

        private void ConfigPageLoad(object sender, EventArgs e)
        {
            // In the designer, this skips helper calls that query installed services.
            if (DesignMode)
            {
                return;
            }
            this._installationHelper = new InstallationHelper();

            // get all QuasaRo Core instances from service controller
            var installedInstances = this._installationHelper.GetInstalledCoreInstances();
            // Each installed service becomes a VersionedItem holding the service, the instance
            // name taken from its service name, and its file version.
            var installedVersionedItems = installedInstances.ConvertAll(s => new VersionedItem { Item = s, Name = this._installationHelper.ExtractInstanceName(s.ServiceName), Version = this._installationHelper.GetFileVersionForService(s) });

            //add new instance item to beginning of selector
            var coreHostExecutable = Path.Combine(this._wizard.RootInstallationPath, @"core\bin\QuasaRo.Core.Host.exe");
            // The version of the core host under the wizard's root path is given to the selector
            // as the current version.
            this.cbCoreSelector.CurrentVersion = InstallationHelper.GetFileVersion(coreHostExecutable);
            // The null item stands for a new instance; the selection handler treats a null
            // SelectedItem as an install.
            this.cbCoreSelector.AddItem(null, Resources.QuasaRoCoreNewCoreInstance, null);
            this.cbCoreSelector.AddItemRange(installedVersionedItems);

            // Setting the index raises the selection handler, which fills the fields for the first
            // entry.
            if (this.cbCoreSelector.Count > 0)
            {
                this.cbCoreSelector.SelectedIndex = 0;
            }
        }

        private void CbCoreSelector_SelectedValueChanged(object sender, EventArgs e)
        {
            this.ErrorProvider.Clear();

            // get selected VersionedItem
            var item = this.cbCoreSelector.SelectedVersionedItem;

            // get enabled state of clientIdentity and serviceUser components
            var isInstall = this.cbCoreSelector.SelectedItem == null;
            // Version 4.3 gives true; version 4.4 gives false.
            var isOlderThan44 = item != null && item.Version != null && item.Version.Major <= 4 && item.Version.Minor < 4;

            // enable the instance settings only for a new installation
            this.txtInstanceName.Enabled = this.txtServiceUrl.Enabled = this.txtIpAddressSpecified.Enabled = this.txtPort.Enabled = this.rbIpAddressUseAll.Enabled = this.rbIpAddressUseSpecified.Enabled = this.rbServerUserNetworkService.Enabled = this.rbServiceUserOtherAccount.Enabled = isInstall;
            // The client identity group is always editable for an install. For an installed
            // service it is editable only before 4.4, and may be enabled again below if the key is
            // not registered.
            this.gpClientIdentitySettings.Enabled = isInstall ? true : isOlderThan44;

            // Clears values typed for the previous selection so they do not carry over.
            this.txtSdkUserPassword.Text = "";
            this.txtIvAdministrator.Text = "";

            // set wizard mode to install/upgrade according to choice of dropdown
            this._wizard.WizardAction = this.cbCoreSelector.Action;

            // get and set values from selected core service
            var service = this.cbCoreSelector.SelectedItem as ServiceController;
            // Reset before reading, so a failed read leaves these null and upgrade validation
            // counts them as errors.
            this.DbServerName = this.DatabaseName = this.ProductLoginName = this.ProductLoginPassword = null;
            if (service != null)
            {
                // The config file is read from the directory that holds the service executable.
                var installation = this._installationHelper.GetExecutionPathForService(service);
                var executablePath = Path.GetDirectoryName(installation);

                this.txtInstanceName.Text = this._installationHelper.ExtractInstanceName(service.ServiceName);
                string serviceUrl;
                try
                {
                    serviceUrl = this._installationHelper.GetServiceBaseUrlForCore(executablePath, "QuasaRo.Core.Host.exe.config");
                }
                catch (FileNotFoundException)
                {
                    // With no config file, the action becomes None, the wizard follows it, and the
                    // error is reported; the return skips the remaining reads.
                    this.cbCoreSelector.OverrideSelectedItemAction(ActionType.None);
                    this._wizard.WizardAction = this.cbCoreSelector.Action;
                    this._installationHelper.ReportException(IvReportReason.IvError_ConfigurationFileMissing);
                    return;
                }

                var indexOfLastColon = serviceUrl.LastIndexOf(':');
                this.txtServiceUrl.Text = serviceUrl.Substring(0, indexOfLastColon);
                this.txtPort.Text = serviceUrl.Substring(indexOfLastColon + 1).Trim('/');

                try
                {
                    var connectionString = this._installationHelper.GetConfiguredConnectionStringForCore(executablePath, "QuasaRo.Core.Host.exe.config");
                    // Each part tries its main key first and then an alias, so "Server=db1" gives
                    // "db1" when no "Data Source" is present.
                    this.DbServerName = this._installationHelper.ExtractValueFromConnectionString(connectionString, @"Data Source") ?? this._installationHelper.ExtractValueFromConnectionString(connectionString, @"Server");
                    this.DatabaseName = this._installationHelper.ExtractValueFromConnectionString(connectionString, @"Initial Catalog") ?? this._installationHelper.ExtractValueFromConnectionString(connectionString, @"Database");
                    this.ProductLoginName = this._installationHelper.ExtractValueFromConnectionString(connectionString, @"User ID") ?? this._installationHelper.ExtractValueFromConnectionString(connectionString, @"UID");
                    this.ProductLoginPassword = this._installationHelper.ExtractValueFromConnectionString(connectionString, @"Password");
                }
                catch (FileNotFoundException)
                {
                    // Unlike the URL read, there is no return here, so the folder and identity
                    // reads still run.
                    this.cbCoreSelector.OverrideSelectedItemAction(ActionType.None);
                    this._wizard.WizardAction = this.cbCoreSelector.Action;
                    this._installationHelper.ReportException(IvReportReason.IvError_ConfigurationFileMissing);
                }

                try
                {
                    // The folders are optional; a missing file leaves their previous values in
                    // place.
                    this.ZipArchiveFolder = this._installationHelper.GetZipArchiveFolderForCore(executablePath, "QuasaRo.Core.Host.exe.config");
                    this.UploadFolder = this._installationHelper.GetUploadFolderForCore(executablePath, "QuasaRo.Core.Host.exe.config");
                    this.DiskStorageFolder = this._installationHelper.GetDiskStorageFolderForCore(executablePath, "QuasaRo.Core.Host.exe.config");
                }
                catch (FileNotFoundException)
                {
                    // Allowed to fail
                }

                try
                {
                    var knownIdentities = this._installationHelper.GetRegisteredClientIdentities(executablePath);
                    // See if it's already registered
                    var foundIt = false;
                    // If "iv4sdk" is not registered, the group is enabled so a secret can be
                    // entered, even for version 4.4 or later.
                    if (knownIdentities != null && knownIdentities.Count > 0)
                    {
                        foundIt = knownIdentities.Contains("iv4sdk");
                    }
                    if (!foundIt)
                        this.gpClientIdentitySettings.Enabled = true;
                }
                catch (FileNotFoundException)
                {
                    // Allowed to fail
                }
            }
            else
            {
                // A new instance gets the default name, URL and port from the resources.
                this.txtInstanceName.Text = Resources.DefaulQuasaRoInstanceName;
                this.txtServiceUrl.Text = Resources.DefaultQuasaRoCoreServiceUrl;
                this.txtPort.Text = Resources.DefaulQuasaRoCorePort;
            }
        }

        #endregion

        #region Windows Forms Designer

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The cbCoreSelector index is set here before its SelectedValueChanged handler is
        /// attached, so no selection event fires during setup.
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
            this.labelInstanceSelector = new System.Windows.Forms.Label();
            this.txtIpAddressSpecified = new System.Windows.Forms.TextBox();
            this.rbIpAddressUseSpecified = new System.Windows.Forms.RadioButton();
            this.lblIpAddress = new System.Windows.Forms.Label();
            this.rbIpAddressUseAll = new System.Windows.Forms.RadioButton();
            this.gpServiceUserSettings = new System.Windows.Forms.GroupBox();
            this.rbServiceUserOtherAccount = new System.Windows.Forms.RadioButton();
            this.rbServerUserNetworkService = new System.Windows.Forms.RadioButton();
            this.gpClientIdentitySettings = new System.Windows.Forms.GroupBox();
            this.label3 = new System.Windows.Forms.Label();
            this.txtSdkUserPassword = new System.Windows.Forms.TextBox();
            this.lblSdkUserPassword = new System.Windows.Forms.Label();
            this.ErrorProvider = new System.Windows.Forms.ErrorProvider(this.components);
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.txtIvAdministrator = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.cbCoreSelector = new QuasaRo.Installation.Common.VersionedItemSelector();
            this.gpQuasaRoCoreInstance.SuspendLayout();
            this.gpServiceUserSettings.SuspendLayout();
            this.gpClientIdentitySettings.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ErrorProvider)).BeginInit();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblInstanceName
            // 
            this.lblInstanceName.AutoSize = true;
            this.lblInstanceName.Location = new System.Drawing.Point(17, 71);
            this.lblInstanceName.Name = "lblInstanceName";
            this.lblInstanceName.Size = new System.Drawing.Size(107, 13);
            this.lblInstanceName.TabIndex = 3;
            this.lblInstanceName.Text = "New Instance Name:";
            // 
            // txtInstanceName
            // 
            this.txtInstanceName.Location = new System.Drawing.Point(163, 68);
            this.txtInstanceName.Name = "txtInstanceName";
            this.txtInstanceName.Size = new System.Drawing.Size(387, 20);
            this.txtInstanceName.TabIndex = 4;
            // 
            // lblServiceUrl
            // 
            this.lblServiceUrl.AutoSize = true;
            this.lblServiceUrl.Location = new System.Drawing.Point(17, 98);
            this.lblServiceUrl.Name = "lblServiceUrl";
            this.lblServiceUrl.Size = new System.Drawing.Size(62, 13);
            this.lblServiceUrl.TabIndex = 5;
            this.lblServiceUrl.Text = "Service Url:";
            // 
            // txtServiceUrl
            // 
            this.txtServiceUrl.Location = new System.Drawing.Point(163, 98);
            this.txtServiceUrl.Name = "txtServiceUrl";
            this.txtServiceUrl.Size = new System.Drawing.Size(271, 20);
            this.txtServiceUrl.TabIndex = 6;
            // 
            // lblPort
            // 
            this.lblPort.AutoSize = true;
            this.lblPort.Location = new System.Drawing.Point(452, 101);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new System.Drawing.Size(29, 13);
            this.lblPort.TabIndex = 7;
            this.lblPort.Text = "Port:";
            // 
            // txtPort
            // 
            this.txtPort.Location = new System.Drawing.Point(487, 98);
            this.txtPort.Name = "txtPort";
            this.txtPort.Size = new System.Drawing.Size(63, 20);
            this.txtPort.TabIndex = 8;
            // 
            // lblServiceUser
            // 
            this.lblServiceUser.AutoSize = true;
            this.lblServiceUser.Location = new System.Drawing.Point(27, 81);
            this.lblServiceUser.Name = "lblServiceUser";
            this.lblServiceUser.Size = new System.Drawing.Size(71, 13);
            this.lblServiceUser.TabIndex = 2;
            this.lblServiceUser.Text = "Service User:";
            // 
            // txtServiceUserOtherAccount
            // 
            this.txtServiceUserOtherAccount.Enabled = false;
            this.txtServiceUserOtherAccount.Location = new System.Drawing.Point(166, 78);
            this.txtServiceUserOtherAccount.Name = "txtServiceUserOtherAccount";
            this.txtServiceUserOtherAccount.Size = new System.Drawing.Size(198, 20);
            this.txtServiceUserOtherAccount.TabIndex = 3;
            // 
            // lblServiceUserPassword
            // 
            this.lblServiceUserPassword.AutoSize = true;
            this.lblServiceUserPassword.Location = new System.Drawing.Point(27, 107);
            this.lblServiceUserPassword.Name = "lblServiceUserPassword";
            this.lblServiceUserPassword.Size = new System.Drawing.Size(120, 13);
            this.lblServiceUserPassword.TabIndex = 4;
            this.lblServiceUserPassword.Text = "Service User Password:";
            // 
            // txtServiceUserPasswordOtherAccount
            // 
            this.txtServiceUserPasswordOtherAccount.Enabled = false;
            this.txtServiceUserPasswordOtherAccount.Location = new System.Drawing.Point(166, 104);
            this.txtServiceUserPasswordOtherAccount.Name = "txtServiceUserPasswordOtherAccount";
            this.txtServiceUserPasswordOtherAccount.Size = new System.Drawing.Size(198, 20);
            this.txtServiceUserPasswordOtherAccount.TabIndex = 5;
            this.txtServiceUserPasswordOtherAccount.UseSystemPasswordChar = true;
            // 
            // gpQuasaRoCoreInstance
            // 
            this.gpQuasaRoCoreInstance.Controls.Add(this.labelInstanceSelector);
            this.gpQuasaRoCoreInstance.Controls.Add(this.cbCoreSelector);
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
            this.gpQuasaRoCoreInstance.Location = new System.Drawing.Point(6, 3);
            this.gpQuasaRoCoreInstance.Name = "gpQuasaRoCoreInstance";
            this.gpQuasaRoCoreInstance.Size = new System.Drawing.Size(580, 157);
            this.gpQuasaRoCoreInstance.TabIndex = 0;
            this.gpQuasaRoCoreInstance.TabStop = false;
            this.gpQuasaRoCoreInstance.Text = "QuasaRo Settings";
            // 
            // labelInstanceSelector
            // 
            this.labelInstanceSelector.AutoSize = true;
            this.labelInstanceSelector.Location = new System.Drawing.Point(17, 44);
            this.labelInstanceSelector.Name = "labelInstanceSelector";
            this.labelInstanceSelector.Size = new System.Drawing.Size(90, 13);
            this.labelInstanceSelector.TabIndex = 1;
            this.labelInstanceSelector.Text = "Existing Instance:";
            // 
            // txtIpAddressSpecified
            // 
            this.txtIpAddressSpecified.Enabled = false;
            this.txtIpAddressSpecified.Location = new System.Drawing.Point(316, 126);
            this.txtIpAddressSpecified.Name = "txtIpAddressSpecified";
            this.txtIpAddressSpecified.Size = new System.Drawing.Size(117, 20);
            this.txtIpAddressSpecified.TabIndex = 0;
            // 
            // rbIpAddressUseSpecified
            // 
            this.rbIpAddressUseSpecified.AutoSize = true;
            this.rbIpAddressUseSpecified.Location = new System.Drawing.Point(241, 127);
            this.rbIpAddressUseSpecified.Name = "rbIpAddressUseSpecified";
            this.rbIpAddressUseSpecified.Size = new System.Drawing.Size(69, 17);
            this.rbIpAddressUseSpecified.TabIndex = 11;
            this.rbIpAddressUseSpecified.Text = "Specified";
            this.rbIpAddressUseSpecified.UseVisualStyleBackColor = true;
            this.rbIpAddressUseSpecified.CheckedChanged += new System.EventHandler(this.RbIpAddressUseSpecifiedCheckedChanged);
            // 
            // lblIpAddress
            // 
            this.lblIpAddress.AutoSize = true;
            this.lblIpAddress.Location = new System.Drawing.Point(17, 129);
            this.lblIpAddress.Name = "lblIpAddress";
            this.lblIpAddress.Size = new System.Drawing.Size(115, 13);
            this.lblIpAddress.TabIndex = 9;
            this.lblIpAddress.Text = "IP Address for Service:";
            // 
            // rbIpAddressUseAll
            // 
            this.rbIpAddressUseAll.AutoSize = true;
            this.rbIpAddressUseAll.Checked = true;
            this.rbIpAddressUseAll.Location = new System.Drawing.Point(164, 127);
            this.rbIpAddressUseAll.Name = "rbIpAddressUseAll";
            this.rbIpAddressUseAll.Size = new System.Drawing.Size(71, 17);
            this.rbIpAddressUseAll.TabIndex = 10;
            this.rbIpAddressUseAll.TabStop = true;
            this.rbIpAddressUseAll.Text = "Use All (*)";
            this.rbIpAddressUseAll.UseVisualStyleBackColor = true;
            this.rbIpAddressUseAll.CheckedChanged += new System.EventHandler(this.RbIpAddressUseAllCheckedChanged);
            // 
            // gpServiceUserSettings
            // 
            this.gpServiceUserSettings.Controls.Add(this.rbServiceUserOtherAccount);
            this.gpServiceUserSettings.Controls.Add(this.rbServerUserNetworkService);
            this.gpServiceUserSettings.Controls.Add(this.txtServiceUserPasswordOtherAccount);
            this.gpServiceUserSettings.Controls.Add(this.txtServiceUserOtherAccount);
            this.gpServiceUserSettings.Controls.Add(this.lblServiceUserPassword);
            this.gpServiceUserSettings.Controls.Add(this.lblServiceUser);
            this.gpServiceUserSettings.Location = new System.Drawing.Point(7, 166);
            this.gpServiceUserSettings.Name = "gpServiceUserSettings";
            this.gpServiceUserSettings.Size = new System.Drawing.Size(579, 135);
            this.gpServiceUserSettings.TabIndex = 1;
            this.gpServiceUserSettings.TabStop = false;
            this.gpServiceUserSettings.Text = "Service User Settings";
            // 
            // rbServiceUserOtherAccount
            // 
            this.rbServiceUserOtherAccount.AutoSize = true;
            this.rbServiceUserOtherAccount.Location = new System.Drawing.Point(7, 55);
            this.rbServiceUserOtherAccount.Name = "rbServiceUserOtherAccount";
            this.rbServiceUserOtherAccount.Size = new System.Drawing.Size(94, 17);
            this.rbServiceUserOtherAccount.TabIndex = 1;
            this.rbServiceUserOtherAccount.Text = "Other Account";
            this.rbServiceUserOtherAccount.UseVisualStyleBackColor = true;
            this.rbServiceUserOtherAccount.CheckedChanged += new System.EventHandler(this.RbServiceUserOtherAccountCheckedChanged);
            // 
            // rbServerUserNetworkService
            // 
            this.rbServerUserNetworkService.AutoSize = true;
            this.rbServerUserNetworkService.Checked = true;
            this.rbServerUserNetworkService.Location = new System.Drawing.Point(7, 31);
            this.rbServerUserNetworkService.Name = "rbServerUserNetworkService";
            this.rbServerUserNetworkService.Size = new System.Drawing.Size(104, 17);
            this.rbServerUserNetworkService.TabIndex = 0;
            this.rbServerUserNetworkService.TabStop = true;
            this.rbServerUserNetworkService.Text = "Network Service";
            this.rbServerUserNetworkService.UseVisualStyleBackColor = true;
            this.rbServerUserNetworkService.CheckedChanged += new System.EventHandler(this.RbServerUserNetworkServiceCheckedChanged);
            // 
            // gpClientIdentitySettings
            // 
            this.gpClientIdentitySettings.Controls.Add(this.label3);
            this.gpClientIdentitySettings.Controls.Add(this.txtSdkUserPassword);
            this.gpClientIdentitySettings.Controls.Add(this.lblSdkUserPassword);
            this.gpClientIdentitySettings.Location = new System.Drawing.Point(7, 307);
            this.gpClientIdentitySettings.Name = "gpClientIdentitySettings";
            this.gpClientIdentitySettings.Size = new System.Drawing.Size(579, 58);
            this.gpClientIdentitySettings.TabIndex = 2;
            this.gpClientIdentitySettings.TabStop = false;
            this.gpClientIdentitySettings.Text = "Register Api-key";
            // 
            // label3
            // 
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(370, 10);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(202, 45);
            this.label3.TabIndex = 2;
            this.label3.Text = "Remember this secret and use it when you install/upgrade the QuasaRo UI.";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // txtSdkUserPassword
            // 
            this.txtSdkUserPassword.Location = new System.Drawing.Point(166, 23);
            this.txtSdkUserPassword.Name = "txtSdkUserPassword";
            this.txtSdkUserPassword.Size = new System.Drawing.Size(198, 20);
            this.txtSdkUserPassword.TabIndex = 1;
            // 
            // lblSdkUserPassword
            // 
            this.lblSdkUserPassword.AutoSize = true;
            this.lblSdkUserPassword.Location = new System.Drawing.Point(27, 26);
            this.lblSdkUserPassword.Name = "lblSdkUserPassword";
            this.lblSdkUserPassword.Size = new System.Drawing.Size(41, 13);
            this.lblSdkUserPassword.TabIndex = 0;
            this.lblSdkUserPassword.Text = "Secret:";
            // 
            // ErrorProvider
            // 
            this.ErrorProvider.ContainerControl = this;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.txtIvAdministrator);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Location = new System.Drawing.Point(7, 369);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(579, 59);
            this.groupBox1.TabIndex = 3;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Assign QuasaRo Administrator";
            // 
            // txtIvAdministrator
            // 
            this.txtIvAdministrator.Location = new System.Drawing.Point(166, 29);
            this.txtIvAdministrator.Name = "txtIvAdministrator";
            this.txtIvAdministrator.Size = new System.Drawing.Size(198, 20);
            this.txtIvAdministrator.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(27, 32);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(93, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "User/group name:";
            // 
            // cbCoreSelector
            // 
            this.cbCoreSelector.Location = new System.Drawing.Point(163, 11);
            this.cbCoreSelector.Name = "cbCoreSelector";
            this.cbCoreSelector.SelectedIndex = -1;
            this.cbCoreSelector.SelectedItem = null;
            this.cbCoreSelector.Size = new System.Drawing.Size(387, 50);
            this.cbCoreSelector.TabIndex = 2;
            this.cbCoreSelector.SelectedValueChanged += new System.EventHandler(this.CbCoreSelector_SelectedValueChanged);
            // 
            // ConfigPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.gpQuasaRoCoreInstance);
            this.Controls.Add(this.gpServiceUserSettings);
            this.Controls.Add(this.gpClientIdentitySettings);
            this.Name = "ConfigPage";
            this.Size = new System.Drawing.Size(600, 441);
            this.Load += new System.EventHandler(this.ConfigPageLoad);
            this.gpQuasaRoCoreInstance.ResumeLayout(false);
            this.gpQuasaRoCoreInstance.PerformLayout();
            this.gpServiceUserSettings.ResumeLayout(false);
            this.gpServiceUserSettings.PerformLayout();
            this.gpClientIdentitySettings.ResumeLayout(false);
            this.gpClientIdentitySettings.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ErrorProvider)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Every control field is created and laid out by InitializeComponent.
        /// </summary>
        private Label lblInstanceName;
        private Label lblServiceUrl;
        private Label lblPort;
        private Label lblServiceUser;
        private Label lblServiceUserPassword;
        private TextBox txtInstanceName;
        private TextBox txtServiceUrl;
        private TextBox txtPort;
        private TextBox txtServiceUserOtherAccount;
        private TextBox txtServiceUserPasswordOtherAccount;
        private GroupBox gpQuasaRoCoreInstance;
        private GroupBox gpServiceUserSettings;
        private RadioButton rbServiceUserOtherAccount;
        private GroupBox gpClientIdentitySettings;
        private TextBox txtSdkUserPassword;
        private Label lblSdkUserPassword;
        private RadioButton rbServerUserNetworkService;
        /// <summary>
        /// Used by both the validator and the handlers to mark fields with errors.
        /// </summary>
        private ErrorProvider ErrorProvider;
        private RadioButton rbIpAddressUseSpecified;
        private Label lblIpAddress;
        private RadioButton rbIpAddressUseAll;
        private TextBox txtIpAddressSpecified;
        private Label labelInstanceSelector;
        /// <summary>
        /// Its Action, Install, Upgrade or None, drives validation and the wizard's mode.
        /// </summary>
        private VersionedItemSelector cbCoreSelector;
        private GroupBox groupBox1;
        private TextBox txtIvAdministrator;
        private Label label2;
        private Label label3;

        #endregion
    }
}
