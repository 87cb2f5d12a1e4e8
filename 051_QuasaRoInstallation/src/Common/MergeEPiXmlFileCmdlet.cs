/*
 * PowerShell cmdlet that merges XML into an existing destination file. The XML comes either as a
 * literal string or from a source file, and the work is handed to CommonInstallationManager.
 */
using System;
using System.Management.Automation;
using EPiServer.Install.Common.Cmdlets;

namespace QuasaRo.Installation.Common
{
    [Cmdlet(VerbsData.Merge, "EPiXmlFile", SupportsShouldProcess = true)]
    public class MergeEPiXmlFileCmdlet : InstallationCmdlet
    {
        #region Cmdlet Parameters

        // Disable "Missing XML comment for publicly visible type or member
        #pragma warning disable 1591

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public string SourceFilePath { get; set; }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public string SourceXml { get; set; }

        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public string DestinationFilePath { get; set; }

        #pragma warning restore 1591

        #endregion

        #region Cmdlet Processing

        protected override void ProcessRecord()
        {
            // The confirmation check runs only when the cmdlet has a command runtime, so a direct
            // call from code skips it.
            if (CommandRuntime != null && !ShouldProcess(DestinationFilePath, "Merge XML file"))
                return;
            // When both inputs are given, SourceXml wins and SourceFilePath is ignored.
            if (!String.IsNullOrEmpty(SourceXml))
            {
                var manager = new CommonInstallationManager(InstallationManager);
                manager.MergeXmlFileFromSourceXml(SourceXml, DestinationFilePath);
                return;
            }

            if (!String.IsNullOrEmpty(SourceFilePath))
            {
                var manager = new CommonInstallationManager(InstallationManager);
                manager.MergeXmlFile(SourceFilePath, DestinationFilePath);
                return;
            }

            // Each input is optional on its own, so leaving both empty is caught here rather than
            // by parameter binding.
            throw new ArgumentException("Need to supply either SourceFilePath or SourceXml pareters");
        }

        #endregion
    }
}
