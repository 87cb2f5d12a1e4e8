// Stand-in for EPiServer.Install's cmdlet base (EPiServer Deployment Center), which no registry serves.
using System.Management.Automation;

namespace EPiServer.Install.Common.Cmdlets
{
    /// <summary>
    /// Cmdlet that hands its installers to an installation manager; progress goes to the verbose stream.
    /// </summary>
    public abstract class InstallationCmdlet : PSCmdlet
    {
        private InstallationManager _installationManager;

        public InstallationManager InstallationManager
        {
            get
            {
                if (_installationManager == null)
                {
                    _installationManager = InstallationManager.Create(System.Guid.NewGuid());
                    _installationManager.Progress += (type, message) =>
                    {
                        if (CommandRuntime != null)
                        {
                            WriteVerbose(message);
                        }
                    };
                }
                return _installationManager;
            }
            set { _installationManager = value; }
        }
    }
}
