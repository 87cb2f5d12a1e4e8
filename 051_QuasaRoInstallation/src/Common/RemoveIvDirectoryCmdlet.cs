/*
 * PowerShell cmdlet Remove-IvDirectory. After the ShouldProcess check, it converts its three
 * switches to booleans and passes them with the path to CommonInstallationManager.RemoveDirectory,
 * which removes the directory through a RemoveIvDirectoryInstaller step that can be rolled back.
 */
using System.Management.Automation;
using EPiServer.Install.Common.Cmdlets;

namespace QuasaRo.Installation.Common
{
    [Cmdlet(
        VerbsCommon.Remove,
         "IvDirectory",
        SupportsShouldProcess = true)]

    public class RemoveIvDirectoryCmdlet : InstallationCmdlet
    {
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public string DirectoryPath { get; set; }

        /// <summary>
        /// Makes the removal fail when the directory holds any file or subdirectory.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true)]
        public SwitchParameter FailIfNotEmpty { get; set; }

      
        /// <summary>
        /// Allows read-only entries to be removed. Without it, any read-only entry stops the
        /// removal.
        /// </summary>
        [ValidateNotNullOrEmpty]
        [Parameter(ValueFromPipelineByPropertyName = true)]
        public SwitchParameter ForceDelete;

        /// <summary>
        /// Widens the removal to parent directories that contain nothing but this directory.
        /// </summary>
        [ValidateNotNullOrEmpty]
        [Parameter(ValueFromPipelineByPropertyName = true)]
        public SwitchParameter RemoveEmptyParents;

        protected override void ProcessRecord()
        {
            if (CommandRuntime != null && !ShouldProcess(DirectoryPath, "Remove directory"))
                return;
            new CommonInstallationManager(InstallationManager).RemoveDirectory(DirectoryPath,
                                                                               FailIfNotEmpty.ToBool(),
                                                                               ForceDelete.ToBool(),
                                                                               RemoveEmptyParents.ToBool());
        }

    }
}
