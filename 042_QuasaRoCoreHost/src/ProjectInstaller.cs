/*
 * Registers a Windows service named from installer command-line parameters, for both install and
 * uninstall. The constructor builds a process installer and a service installer and fixes the
 * description and automatic start. Before install or uninstall, ParseCommandLineParameters reads
 * the /name, /account, /user and /password values from the installer Context. It writes them
 * through properties that pass straight into the two child installers, so the service name and
 * account are settled before the base installers act.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace QuasaRo.Core.Host {
    /// <summary>
    /// RunInstaller(true) lets installutil find and run this class from the assembly.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer {
        private string _instanceName;
        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;

        public string InstanceName {
            get { return _instanceName; }
            // The setter writes into serviceInstaller, so it needs InitializeComponent to have run
            // first or it throws a NullReferenceException.
            set {
                _instanceName = value;
                var serviceName = "QuasaRo Host Service";
                var displayName = "QuasaRo Host Service";

                if (!string.IsNullOrEmpty(_instanceName)) {
                    // Example: name "A" gives service name "QuasaRo Host Service$A" and display
                    // name "QuasaRo Host Service (A)". A null or empty name keeps the plain
                    // names.
                    serviceName += "$" + _instanceName;
                    displayName += " (" + _instanceName + ")";
                }

                serviceInstaller.ServiceName = serviceName;
                serviceInstaller.DisplayName = displayName;
            }
        }

        /// <summary>
        /// These three properties hold no state of their own; they read and write the process
        /// installer's account settings directly.
        /// </summary>
        public ServiceAccount ServiceAccount {
            get { return serviceProcessInstaller.Account; }
            set { serviceProcessInstaller.Account = value; }
        }

        public string Username {
            get { return serviceProcessInstaller.Username; }
            set { serviceProcessInstaller.Username = value; }
        }

        public string Password {
            get { return serviceProcessInstaller.Password; }
            set { serviceProcessInstaller.Password = value; }
        }

        private System.ComponentModel.IContainer components = null;

        public ProjectInstaller()
        {
            // This must come first, because the next two lines use the serviceInstaller it
            // creates. The designer's ServiceName here is overwritten once InstanceName is set.
            InitializeComponent();
            serviceInstaller.Description = "Hosts QuasaRo Core and it's services. Is required to be running for QuasaRo to work";
            serviceInstaller.StartType = ServiceStartMode.Automatic;
        }

        public string GetContextParameter(string key, string defaultValue = null) {
            // A missing key returns defaultValue, so with no /name the instance name is null and
            // the plain service names are used.
            return Context.Parameters.ContainsKey(key) ? Context.Parameters[key] : defaultValue;
        }

        protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);
            ParseCommandLineParameters();
        }

        protected override void OnBeforeUninstall(System.Collections.IDictionary savedState) {
            base.OnBeforeUninstall(savedState);
            // Uninstall parses the same parameters, so it needs the same /name to target the
            // matching service, and it also needs an /account value.
            ParseCommandLineParameters();
        }

        private void ParseCommandLineParameters() {
            var useUser = false;
            InstanceName = GetContextParameter("name");

            // The empty default keeps ToLower off null; an empty or unrecognised value reaches the
            // default case and throws. Matching is case-insensitive, so "LocalSystem" selects
            // LocalSystem.
            var account = GetContextParameter("account", string.Empty);
            switch (account.ToLower())
            {
                case "user":
                    ServiceAccount = ServiceAccount.User;
                    useUser = true;
                    break;
                case "localservice":
                    ServiceAccount = ServiceAccount.LocalService;
                    break;
                case "localsystem":
                    ServiceAccount = ServiceAccount.LocalSystem;
                    break;
                case "networkservice":
                    ServiceAccount = ServiceAccount.NetworkService;
                    break;
                default:
                    throw new System.ArgumentException("You must specify an account to use");
            }
            // /user and /password are read only for the User account; an absent or empty value
            // leaves the installer's existing setting unchanged.
            if (useUser)
            {
                string userName = GetContextParameter("user");
                string password = GetContextParameter("password");
                if (!string.IsNullOrEmpty(userName))
                {
                    Username = userName;
                }
                if (!string.IsNullOrEmpty(password))
                {
                    Password = password;
                }
            }
           
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Child components are released only on an explicit Dispose, not from a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
                components = null;
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            // 
            // serviceInstaller
            // 
            this.serviceInstaller.ServiceName = "QuasaRoHostService";
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller,
            this.serviceInstaller});

        }
        #endregion
    }
}
