/*
 * PowerShell cmdlet Add-IvClientIdentity. It takes the database connection parameters from
 * DatabaseCmdletBase plus a username, password and impersonation flag, and passes them all to
 * CommonInstallationManager.AddClientIdentity, which runs the insert as one installer step.
 */
using System.Management.Automation;

namespace QuasaRo.Installation.Common
{
   
    [Cmdlet(VerbsCommon.Add, "IvClientIdentity", SupportsShouldProcess = true)]
    public class AddClientIdentityCmdlet : DatabaseCmdletBase
    {
      
        [Parameter(ValueFromPipelineByPropertyName = true)]
        public string Username { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true)]
        public string Password { get; set; }
        [Parameter(ValueFromPipelineByPropertyName = true)]
        public bool AllowImpersonate { get; set; }

        protected override void ProcessRecord()
        {
           // ShouldProcess honours -WhatIf and -Confirm. The CommandRuntime check lets the cmdlet
           // still run when no command runtime is attached.
           if (CommandRuntime != null && !ShouldProcess(Username, "Add client identity"))
              return;
           new CommonInstallationManager(InstallationManager).AddClientIdentity(
              SqlServerName,
              SqlServerPort,
              DatabaseName,
              LoginName,
              LoginPassword,
              Username,
              Password,
              AllowImpersonate
              );
        }
    }
}
