/*
 * PowerShell cmdlet Execute-EPiSqlSvrMergeScript. After the ShouldProcess check, it passes the
 * connection parameters, the script directory and the backup flag to
 * CommonInstallationManager.ExecuteEPiSqlMergeScript, which runs them as one installer step.
 */
using System.Management.Automation;

namespace QuasaRo.Installation.Common
{
    [Cmdlet("Execute", "EPiSqlSvrMergeScript", SupportsShouldProcess = true)]
    public class ExecuteEPiSqlMergeScriptCmdlet : DatabaseCmdletBase
    {
 
        [ValidateNotNullOrEmpty]
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true)]
        public string ScriptPath { set; get; }

     
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public bool BackupDatabase { set; get; }

        protected override void ProcessRecord()
        {
            // The confirmation prompt names the database, since that is what the scripts change.
            if (CommandRuntime != null && !ShouldProcess(DatabaseName, "Execute SQL merge scripts"))
                return;
            new CommonInstallationManager(InstallationManager).ExecuteEPiSqlMergeScript(SqlServerName, SqlServerPort, DatabaseName, LoginName, LoginPassword, ScriptPath,
                                                                            BackupDatabase);

        }
    }
}
