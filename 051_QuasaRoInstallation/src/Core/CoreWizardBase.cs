/*
 * Runs the installer wizard for the core service. A config page supplied by the subclass holds
 * nearly all the settings, and most properties here read or write that page, with the folder
 * properties falling back to resource format strings built from the instance folder. A
 * ValidatingSqlServerHelper owns the SQL Server page: PreShow adds the config page and then calls
 * the helper's PreShow, and PostShow calls the helper's PostShow. When the user leaves step 0,
 * OnStepChanging fills the SQL control with defaults for an install or with the page's stored
 * values for an upgrade, and it skips the SQL page on upgrade. ValidatingSqlServerControl queries
 * master for @@VERSION while its page is validated and rejects servers older than
 * MinSqlServerVersion.
 */
using System;
using System.Windows.Forms;
using EPiServer.Install;
using EPiServer.Install.UI;
using EPiServer.Install.UI.Controls;
using QuasaRo.Installation.Common;
using QuasaRo.Installation.Common.Interface;

namespace QuasaRo.Installation.Core
{
    /// <summary>
    /// ConfigPage has only a protected setter and is never assigned in this class, so a subclass
    /// must set it before PreShow or before any property below is read; otherwise these getters
    /// throw NullReferenceException.
    /// </summary>
    public abstract class CoreWizardBase<TConfigPage> : IvWizardBase, ICoreWizard
        where TConfigPage : UserControl, ICoreConfigPage
    {
        #region Properties

        public TConfigPage ConfigPage { get; protected set; }

        /// <summary>
        /// Created once in the constructor and shared by PreShow, PostShow and OnStepChanging,
        /// which all reach the SQL page through it.
        /// </summary>
        private readonly ValidatingSqlServerHelper _sqlHelper;

        [WizardSummaryExtension]
        public ValidatingSqlServerHelper Database
        {
            get { return _sqlHelper; }
        }
        

        /// <summary>
        /// CoreSourcePath is the only summary item whose value is kept on the wizard itself; the
        /// others read through to ConfigPage when they are accessed.
        /// </summary>
        [WizardSummaryItem(CategoryResourceId = "QuasaRoCoreSummerySettings",
            DescriptionResourceId = "QuasaRoCoreSummeryCoreSourcePath")]
        public string CoreSourcePath { get; set; }

        [WizardSummaryItem(CategoryResourceId = "QuasaRoCoreSummerySettings",
           DescriptionResourceId = "QuasaRoCoreSummeryInstanceName")]
        public string InstanceName
        {
            // Get and set go straight to the page control, so a value assigned here shows up in
            // the UI and the reverse.
            get { return ConfigPage.InstanceName; }
            set { ConfigPage.InstanceName = value; }
        }

        [WizardSummaryItem(CategoryResourceId = "QuasaRoCoreSummerySettings",
          DescriptionResourceId = "QuasaRoCoreSummeryServiceUrl")]
        public string ServiceUrl
        {
            get { return ConfigPage.ServiceUrl; }
            set { ConfigPage.ServiceUrl = value; }
        }

        [WizardSummaryItem(CategoryResourceId = "QuasaRoCoreSummerySettings",
           DescriptionResourceId = "QuasaRoCoreSummeryPort")]
        public string Port
        {
            get { return ConfigPage.Port; }
            set { ConfigPage.Port = value; }
        }

        /// <summary>
        /// Read-only, so the summary can show this choice but nothing outside the page can change
        /// it.
        /// </summary>
        [WizardSummaryItem(CategoryResourceId = "QuasaRoCoreSummeryServiceUserSettings",
           DescriptionResourceId = "QuasaRoCoreSummeryServiceUserIsNetworkService")]
        public bool ServiceUserIsNetworkService
        {
            get { return ConfigPage.IsServerUserNetworkService; }
        }

        [WizardSummaryItem(CategoryResourceId = "QuasaRoCoreSummeryServiceUserSettings",
           DescriptionResourceId = "QuasaRoCoreSummeryServiceUserOther")]
        public string ServiceUserOtherAccount
        {
            get { return ConfigPage.IsServiceUserOtherAccount; }
            set { ConfigPage.IsServiceUserOtherAccount = value; }
        }

        /// <summary>
        /// MaskInput hides the password when it is shown in the summary.
        /// </summary>
        [WizardSummaryItem(CategoryResourceId = "QuasaRoCoreSummeryServiceUserSettings",
           DescriptionResourceId = "QuasaRoCoreSummeryServiceUserOtherPassword", MaskInput = true)]
        public string ServiceUserPasswordOtherAccount
        {
            get { return ConfigPage.ServiceUserPasswordOtherAccount; }
            set { ConfigPage.ServiceUserPasswordOtherAccount = value; }
        }

        /// <summary>
        /// The overridden SDK credentials come from the page's ApiKey field, and SdkUserPassword
        /// below comes from ApiSecret.
        /// </summary>
        [WizardSummaryItem(CategoryResourceId = "QuasaRoCoreSummerySdkSettings",
           DescriptionResourceId = "QuasaRoCoreSummerySdkUser")]
        public override string SdkUser
        {
            get { return ConfigPage.ApiKey; }
        }

        [WizardSummaryItem(CategoryResourceId = "QuasaRoCoreSummerySdkSettings",
           DescriptionResourceId = "QuasaRoCoreSummerySdkUserPassword")]
        public override string SdkUserPassword
        {
            get { return ConfigPage.ApiSecret; }
        }

        /// <summary>
        /// Has no summary attribute, so the connection string is exposed to code but never listed
        /// in the summary.
        /// </summary>
        public string DbConnectionString
        {
            get { return Database.ProductDatabaseConnectionString; }
        }

        [WizardSummaryItem(CategoryResourceId = "QuasaRoCoreSummerySettings",
           DescriptionResourceId = "QuasaRoCoreSummeryInstanceFolder")]
        public string InstanceFolder
        {
            // The page's instance name fills the resource format, so this folder changes whenever
            // InstanceName changes, and the three folder defaults below follow it.
            get { return string.Format(Resources.QuasaRoDefaultInstanceFolder, ConfigPage.InstanceName); }
        }

        [WizardSummaryItem(CategoryResourceId = "QuasaRoCoreSummerySettings",
           DescriptionResourceId = "QuasaRoCoreSummeryDiskStorageFolder")]
        public string DiskStorageFolder
        {
            get
            {
                // Only a null or empty page value triggers the default built from InstanceFolder;
                // any other text, even whitespace, is returned as typed.
                return string.IsNullOrEmpty(ConfigPage.DiskStorageFolder)
                           ? string.Format(Resources.QuasaRoDefaultDiskStorageFolder, InstanceFolder)
                           : ConfigPage.DiskStorageFolder;
            }
        }

        [WizardSummaryItem(CategoryResourceId = "QuasaRoCoreSummerySettings",
           DescriptionResourceId = "QuasaRoCoreSummeryUploadFolder")]
        public string UploadFolder
        {
            get
            {
                return string.IsNullOrEmpty(ConfigPage.UploadFolder)
                           ? string.Format(Resources.QuasaRoDefaultUploadFolder, InstanceFolder)
                           : ConfigPage.UploadFolder;
            }
        }

        [WizardSummaryItem(CategoryResourceId = "QuasaRoCoreSummerySettings",
           DescriptionResourceId = "QuasaRoCoreSummeryDownloadFolder")]
        public string DownloadFolder
        {
            get
            {
                // DownloadFolder takes its override from the page's ZipArchiveFolder field.
                return string.IsNullOrEmpty(ConfigPage.ZipArchiveFolder)
                           ? string.Format(Resources.QuasaRoDefaultDownloadFolder, InstanceFolder)
                           : ConfigPage.ZipArchiveFolder;
            }
        }

        [WizardSummaryItem(CategoryResourceId = "QuasaRoCoreSummerySettings",
           DescriptionResourceId = "QuasaRoCoreSummeryIpAddresses")]
        public string IpAddress
        {
            // "*" when the page asks for all addresses; otherwise the specified text is returned
            // as is, even if it is empty.
            get { return ConfigPage.IpAddressUseAll ? "*" : ConfigPage.IpAddressSpecified; }
        }

        [WizardSummaryItem(CategoryResourceId = "QuasaRoCoreSummaryAdministratorCategory",
            DescriptionResourceId = "QuasaRoCoreSummaryAdministrator")]
        public string IvAdministratorIdentity
        {
            get { return ConfigPage.IvAdministratorIdentity; }
            set { ConfigPage.IvAdministratorIdentity = value; }
        }

        #endregion

        protected CoreWizardBase()
        {
            // The helper is given page index 1, and OnStepChanging treats step 0 as the config
            // page that PreShow adds first.
            _sqlHelper = new ValidatingSqlServerHelper(this, 1);
            ShowSummaryPage = true;
            Height = 700;

            // Starts empty so the dictionary is never null before entries are added.
            XmlMergeDictionary = new System.Collections.Generic.Dictionary<string, string>();
        }

        protected override void PreShow()
        {
            // The config page is added before the helper's PreShow runs, so it comes ahead of the
            // SQL page in Pages.
            Pages.Add(ConfigPage);

            Database.PreShow();
            // These settings are applied after the helper's PreShow, which is also where
            // MinSqlServerVersion is copied onto the control.
            Database.SqlServerControl.AllowSelectExistingLoginForProduct = true;
            Database.SqlServerControl.ProductName = Resources.QuasaRoCoreProductName;
        }

        protected override void PostShow()
        {
            // Any exception from the helper's PostShow is swallowed and only marks the wizard
            // result as failed through _wizardResultOK.
            try
            {
                Database.PostShow();
            }
            catch (Exception)
            {
                _wizardResultOK = false;
            }
        }

        public override void OnStepChanging(UserControl currentStep, int currentStepIndex, UserControl nextStep,
                                                int nextStepIndex, ref bool skipNextStep)
        {
            // The base handler runs first, and the code below can then overwrite SQL fields and
            // set skipNextStep.
            base.OnStepChanging(currentStep, currentStepIndex, nextStep, nextStepIndex, ref skipNextStep);

            // This runs every time the user leaves step 0, so going back to the config page and
            // forward again overwrites the SQL fields with these values.
            if (currentStepIndex == 0)
            {
                // Create new database
                if (WizardAction == ActionType.Install)
                {
                    Database.SqlServerControl.AllowSelectExistingDatabase = false;
                    // For a new database, both names are derived from the instance name: the
                    // database gets DefaultDbPrefix + name and the product login gets
                    // DefaultDbUserPrefix + name. The installer login is cleared and Windows
                    // authentication is used.
                    Database.SqlServerControl.DatabaseName = Resources.DefaultDbPrefix + ConfigPage.InstanceName;
                    Database.SqlServerControl.InstallerLoginName = string.Empty;
                    Database.SqlServerControl.InstallerLoginPassword = string.Empty;
                    Database.SqlServerControl.ProductLoginName = Resources.DefaultDbUserPrefix + ConfigPage.InstanceName;
                    Database.SqlServerControl.ProductLoginPassword = string.Empty;
                    Database.SqlServerControl.InstallerUseWindowsAuthentication = true;
                    // Setting false clears both the database and login acknowledgements in the
                    // control.
                    Database.SqlServerControl.AcknowledgedExistingDatabaseAndLogin = false;
                }
                    // Use existing database
                else if (WizardAction == ActionType.Upgrade)
                {
                    // For an upgrade, the server, database and login stored on the page are
                    // reused, and the product login also serves as the installer login with SQL
                    // authentication. Both acknowledgements are set, so the existing database and
                    // login are accepted.
                    Database.SqlServerControl.AllowSelectExistingDatabase = true;
                    Database.SqlServerControl.SQLServerName = ConfigPage.DbServerName;
                    Database.SqlServerControl.DatabaseName = ConfigPage.DatabaseName;
                    Database.SqlServerControl.InstallerLoginName = ConfigPage.ProductLoginName;
                    Database.SqlServerControl.InstallerLoginPassword = ConfigPage.ProductLoginPassword;
                    Database.SqlServerControl.ProductLoginName = ConfigPage.ProductLoginName;
                    Database.SqlServerControl.ProductLoginPassword = ConfigPage.ProductLoginPassword;
                    Database.SqlServerControl.InstallerUseWindowsAuthentication = false;
                    Database.SqlServerControl.AcknowledgedExistingDatabaseAndLogin = true;
                }
            }



            // On upgrade, any move whose next step is the SQL page skips it, because its values
            // were already filled in from the page.
            if (WizardAction == ActionType.Upgrade && nextStep == Database.SqlServerControl)
            {
                skipNextStep = true;
            }

            // The cast goes by the enum's underlying value, so ActionType and
            // WizardBase.WizardType must keep matching numbers.
            TypeOfWizard = (WizardBase.WizardType)WizardAction;
        }
    }

    /// <summary>
    /// Adds a server version check to the SQL Server page. The constructor subscribes to the
    /// wizard's ValidatingStep, so the handler runs on every step validation and filters by page
    /// itself.
    /// </summary>
    public class ValidatingSqlServerControl : SqlServerControl
    {
        public Version MinSqlServerVersion { get; set; }

        public bool AcknowledgedExistingDatabaseAndLogin
        {
            get
            {
                // The getter reports only the database flag, while the setter writes both the
                // database and login flags.
                return _acknowledgedExistingDatabase;
            }
            set
            {
                _acknowledgedExistingDatabase = value;
                _acknowledgedExistingLogin = value;
            }
        }

        public ValidatingSqlServerControl(WizardBase wizard)
            : base(wizard)
        {
            // This subscription is the only link between the wizard's validation and the version
            // check.
            wizard.ValidatingStep += ValidateSqlServerVersion;
        }

        private void ValidateSqlServerVersion(object sender, StepValidationEventArgs e)
        {
            // The handler is called for every page, so it does nothing unless this control is the
            // page being validated.
            if (this != e.CurrentPage)
                return;

            if (e.Error)
                return; // Another validator has aborted the validation so just skip our part of it.

            int error = 0;
            try
            {
                // Connects to master with the installer credentials and a 10 second timeout, so
                // the check does not depend on the product database existing.
                string connectionstring = CreateMasterConnectionString();
                var version = GetSqlServerVersion(connectionstring);

                // Version comparison goes field by field: a parsed 10.50.1600.1 against a minimum
                // of 10.0 is not less, so it passes. A null MinSqlServerVersion makes CompareTo
                // return greater, so any version passes.
                if (version < MinSqlServerVersion)
                {
                    throw new ApplicationException(string.Format("To install QuasaRo you need SQL Server version 2008 or above. (Version {0} is required)", MinSqlServerVersion));
                }

            }
            catch (Exception ex)
            {
                // Any exception counts as a validation error, whether it comes from connecting,
                // reading or parsing the version, or from a version that is too old.
                error++;
                bool visibleError = false;
                try
                {
                    // Reads the base class's private ErrorProvider and SQLServerGroupBox fields by
                    // reflection so the message appears next to the server selector. If either
                    // field is missing or of another type, the as-casts yield null and the
                    // MessageBox below is used.
                    var errorProvider = Beldavia.Lib.Reflection.ReflectionUtil.GetField(typeof(SqlServerControl), "ErrorProvider", this) as ErrorProvider;
                    var combo = Beldavia.Lib.Reflection.ReflectionUtil.GetField(typeof(SqlServerControl), "SQLServerGroupBox", this) as ComboBox;
                    if (errorProvider != null && combo != null)
                    {
                        errorProvider.SetError(combo, ex.Message);
                        visibleError = true;
                    }
                }
                catch { /* Presenting the error was not nessecary at least not nice */
                }

                if (!visibleError)
                {
                    MessageBox.Show(ex.Message, "SqlServer not supported", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                }
            }
            // Only ORs in this check's result, so an error set by another validator is never
            // cleared.
            e.Error = e.Error || error > 0;
        }

        private string CreateMasterConnectionString()
        {
            var connectionFactory = new EPiServer.Install.SqlServer.SqlServerConnectionFactory() { ServerName = this.SQLServerName, ServerPort = this.SQLServerPort, ConnectionTimeout = 10, DatabaseName = "master", UseWindowsAuthentication = this.InstallerUseWindowsAuthentication, SQLServerLoginName = this.InstallerLoginName, SQLServerLoginPassword = this.InstallerLoginPassword };
            return connectionFactory.ConnectionString;
        }

        private Version GetSqlServerVersion(string connectionstring)
        {
            // ExecuteScalar's result is cast with as, so a non-string result becomes null and is
            // rejected by the check below.
            using (var cn = new System.Data.SqlClient.SqlConnection(connectionstring))
            {
                var cmd = cn.CreateCommand();
                cmd.CommandText = "SELECT @@VERSION";
                cn.Open();
                var versionText
                    = cmd.ExecuteScalar() as string;
                cmd.Dispose();
                cn.Close();

                if (string.IsNullOrEmpty(versionText))
                {
                    throw new ApplicationException("Cannot get version string from db");
                }

                var matchVersionNumber
                    = System.Text.RegularExpressions.Regex.Match(versionText, @"\d+\.\d+\.\d+\.\d+");
                if (!matchVersionNumber.Success)
                {
                    throw new ApplicationException("Cannot parse versionnumber from sql server version string '" + versionText + "'");
                }

                return new Version(matchVersionNumber.Groups[0].Value);
            }
        }

        public void EnableInput(bool enable)
        {
            // The argument enables or disables the server, database and product login groups, but
            // the installer login group is always left enabled.
            this.SQLServerGroupBoxControl.Enabled = this.DatabaseGroupBoxControl.Enabled = this.DatabaseNameComboBoxControl.Enabled = this.ProductLoginGroupBoxControl.Enabled = enable;
            this.InstallerLoginGroupBoxControl.Enabled = true;
        }
    }

    /// <summary>
    /// Binds the wizard helper to ValidatingSqlServerControl so the SQL page gets the version
    /// check.
    /// </summary>
    public class ValidatingSqlServerHelper : EPiServer.Install.UI.Wizards.SqlServerWizardHelper<ValidatingSqlServerControl>
    {
        public Version MinSqlServerVersion { get; set; }

        public ValidatingSqlServerHelper(WizardBase wizard, int pageIndex)
            : base(wizard, pageIndex)
        {
        }

        public void PreShow()
        {
            base.PreShow();
            // The minimum version is copied onto the control only here, so it must be set on the
            // helper before PreShow; assigning it later does not reach the control.
            base.SqlServerControl.MinSqlServerVersion = MinSqlServerVersion;
        }
    }
}
