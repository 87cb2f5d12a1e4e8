/*
 * Shared parameter set for cmdlets that work on a SQL Server database. The values bind by property
 * name from the pipeline and are forwarded to CommonInstallationManager.
 */
using System.Management.Automation;
using EPiServer.Install.Common.Cmdlets;

namespace QuasaRo.Installation.Common
{
    public abstract class DatabaseCmdletBase : InstallationCmdlet
    {
       [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public string SqlServerName { get; set; }
 
      /// <summary>
      /// Defaults to 0 when omitted. CommonInstallationManager reads 0 as "take the port from the
      /// server name or use 1433".
      /// </summary>
      [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "SQL Server Port")]
        public int SqlServerPort { get; set; }

        [ValidateNotNullOrEmpty]
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true)]
        public string DatabaseName { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true)]
        public string LoginName { get; set; }

        [Parameter(ValueFromPipelineByPropertyName = true)]
        public string LoginPassword { get; set; }

    }
}
