/*
 * PowerShell cmdlet that assigns a numeric global role to an identity. It passes the database
 * connection settings it inherits, along with both parameters, to CommonInstallationManager.
 */
using System.Management.Automation;

namespace QuasaRo.Installation.Common
{
    [Cmdlet(VerbsCommon.Set, "IvIdentityGlobalRole", SupportsShouldProcess = true)]
    public class SetIvIdentityGlobalRoleCmdlet : DatabaseCmdletBase
    {
        #region Cmdlet Parameters
        /// <summary>
        /// The identity.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true)]
        public string Identity { get; set; }

        /// <summary>
        /// The global role to be set
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true)]
        public int GlobalRole { get; set; }
        #endregion

        protected override void ProcessRecord()
        {
            // When there is no command runtime, the confirmation prompt is skipped.
            if (CommandRuntime != null && !ShouldProcess(Identity, "Set global role"))
                return;
            var cim = new CommonInstallationManager(InstallationManager);
            cim.SetIvIdentityGlobalRole(SqlServerName, SqlServerPort, DatabaseName, LoginName, LoginPassword, Identity, GlobalRole);


        }
    }
}
