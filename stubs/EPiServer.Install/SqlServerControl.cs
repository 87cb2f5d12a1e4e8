// Stand-in for EPiServer.Install.UI's SQL Server page and its wizard helper (EPiServer Deployment Center),
// which no registry serves. The page collects server, database, installer login and product login; the helper
// places it in the wizard and, after the wizard, creates the database when it does not exist.
using System;
using System.Data.SqlClient;
using System.Windows.Forms;
using EPiServer.Install.SqlServer;

namespace EPiServer.Install.UI.Controls
{
    public class SqlServerControl : UserControl
    {
        protected bool _acknowledgedExistingDatabase;
        protected bool _acknowledgedExistingLogin;

        // read by name (reflection) by callers that show their own errors next to the server field
        private ErrorProvider ErrorProvider;
        private ComboBox SQLServerGroupBox;

        private readonly TextBox _port = new TextBox();
        private readonly ComboBox _databaseName = new ComboBox();
        private readonly CheckBox _windowsAuthentication = new CheckBox { Text = "Windows authentication" };
        private readonly TextBox _installerLogin = new TextBox();
        private readonly TextBox _installerPassword = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox _productLogin = new TextBox();
        private readonly TextBox _productPassword = new TextBox { UseSystemPasswordChar = true };

        public SqlServerControl(WizardBase wizard)
        {
            ErrorProvider = new ErrorProvider { ContainerControl = this };
            SQLServerGroupBox = new ComboBox();
            SQLServerGroupBoxControl = Group("SQL Server", SQLServerGroupBox, _port);
            DatabaseGroupBoxControl = Group("Database", _databaseName);
            InstallerLoginGroupBoxControl = Group("Installer login", _windowsAuthentication, _installerLogin, _installerPassword);
            ProductLoginGroupBoxControl = Group("Product login", _productLogin, _productPassword);
            var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            layout.Controls.AddRange(new Control[] { SQLServerGroupBoxControl, DatabaseGroupBoxControl, InstallerLoginGroupBoxControl, ProductLoginGroupBoxControl });
            Controls.Add(layout);
            wizard.ValidatingStep += ValidateFields;
        }

        private static GroupBox Group(string text, params Control[] controls)
        {
            var box = new GroupBox { Text = text, Width = 560, Height = 30 + 26 * controls.Length };
            for (int i = 0; i < controls.Length; i++)
            {
                controls[i].Top = 20 + 26 * i;
                controls[i].Left = 10;
                controls[i].Width = 300;
                box.Controls.Add(controls[i]);
            }
            return box;
        }

        private void ValidateFields(object sender, StepValidationEventArgs e)
        {
            if (e.CurrentPage != this)
            {
                return;
            }
            var validator = new InputValidator(ErrorProvider);
            int errors = validator.ValidateNotEmpty(SQLServerGroupBox) + validator.ValidateNotEmpty(_databaseName);
            if (!InstallerUseWindowsAuthentication)
            {
                errors += validator.ValidateNotEmpty(_installerLogin);
            }
            e.Error = e.Error || errors > 0;
        }

        public GroupBox SQLServerGroupBoxControl { get; private set; }
        public GroupBox DatabaseGroupBoxControl { get; private set; }
        public GroupBox InstallerLoginGroupBoxControl { get; private set; }
        public GroupBox ProductLoginGroupBoxControl { get; private set; }

        public ComboBox DatabaseNameComboBoxControl
        {
            get { return _databaseName; }
        }

        public string ProductName { get; set; }
        public bool AllowSelectExistingDatabase { get; set; }
        public bool AllowSelectExistingLoginForProduct { get; set; }

        public string SQLServerName
        {
            get { return SQLServerGroupBox.Text; }
            set { SQLServerGroupBox.Text = value; }
        }

        public int SQLServerPort
        {
            get
            {
                int port;
                return int.TryParse(_port.Text, out port) ? port : 0;
            }
            set { _port.Text = value > 0 ? value.ToString() : string.Empty; }
        }

        public string DatabaseName
        {
            get { return _databaseName.Text; }
            set { _databaseName.Text = value; }
        }

        public bool InstallerUseWindowsAuthentication
        {
            get { return _windowsAuthentication.Checked; }
            set { _windowsAuthentication.Checked = value; }
        }

        public string InstallerLoginName
        {
            get { return _installerLogin.Text; }
            set { _installerLogin.Text = value; }
        }

        public string InstallerLoginPassword
        {
            get { return _installerPassword.Text; }
            set { _installerPassword.Text = value; }
        }

        public string ProductLoginName
        {
            get { return _productLogin.Text; }
            set { _productLogin.Text = value; }
        }

        public string ProductLoginPassword
        {
            get { return _productPassword.Text; }
            set { _productPassword.Text = value; }
        }
    }
}

namespace EPiServer.Install.UI.Wizards
{
    using EPiServer.Install.UI.Controls;

    public class SqlServerWizardHelper<T> where T : SqlServerControl
    {
        private readonly WizardBase _wizard;
        private readonly int _pageIndex;

        public SqlServerWizardHelper(WizardBase wizard, int pageIndex)
        {
            _wizard = wizard;
            _pageIndex = pageIndex;
            SqlServerControl = (T)Activator.CreateInstance(typeof(T), wizard);
        }

        public T SqlServerControl { get; private set; }

        public string ProductDatabaseConnectionString
        {
            get
            {
                return new SqlServerConnectionFactory
                {
                    ServerName = SqlServerControl.SQLServerName,
                    ServerPort = SqlServerControl.SQLServerPort,
                    DatabaseName = SqlServerControl.DatabaseName,
                    UseWindowsAuthentication = string.IsNullOrEmpty(SqlServerControl.ProductLoginName),
                    SQLServerLoginName = SqlServerControl.ProductLoginName,
                    SQLServerLoginPassword = SqlServerControl.ProductLoginPassword
                }.ConnectionString;
            }
        }

        /// <summary>Puts the database page into the wizard at the helper's index.</summary>
        public void PreShow()
        {
            _wizard.Pages.Insert(Math.Min(_pageIndex, _wizard.Pages.Count), SqlServerControl);
        }

        /// <summary>Creates the database with the installer login when it does not exist yet.</summary>
        public void PostShow()
        {
            var master = new SqlServerConnectionFactory
            {
                ServerName = SqlServerControl.SQLServerName,
                ServerPort = SqlServerControl.SQLServerPort,
                DatabaseName = "master",
                UseWindowsAuthentication = SqlServerControl.InstallerUseWindowsAuthentication,
                SQLServerLoginName = SqlServerControl.InstallerLoginName,
                SQLServerLoginPassword = SqlServerControl.InstallerLoginPassword
            };
            using (var command = master.CreateCommand(false))
            {
                command.CommandText = "SELECT DB_ID(@name)";
                command.Parameters.Add(new SqlParameter("@name", SqlServerControl.DatabaseName));
                var id = command.ExecuteScalar();
                if (id == null || id == DBNull.Value)
                {
                    command.Parameters.Clear();
                    command.CommandText = "CREATE DATABASE [" + SqlServerControl.DatabaseName.Replace("]", "]]") + "]";
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
