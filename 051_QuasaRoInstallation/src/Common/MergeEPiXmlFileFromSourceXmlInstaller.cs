/*
 * Installer step that merges an XML fragment into an existing XML file and can undo the change.
 * Install parses the source, checks and loads the destination, backs the destination up, merges
 * and rewrites it indented as UTF-8, then reports progress. Rollback restores the backup, and
 * Commit discards it. Derived installers can preload SourceXmlDocument so that the string source
 * is skipped.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Text;
using System.Xml;
using EPiServer.Install;
using EPiServer.Install.Common;
using EPiServer.Install.UI;
using Beldavia.Lib.Xml;

namespace QuasaRo.Installation.Common
{
    public class MergeEPiXmlFileFromSourceXmlInstaller : Installer
    {
        private readonly InstallationManager _installationManager;
        private readonly string _sourceXml;
        private readonly string _destinationFilePath;

        /// <summary>
        /// Set by BackupFile once the destination has been parsed; Rollback and Commit act only
        /// when it is set.
        /// </summary>
        private FileBackup _backedUpDestinationFile;
        /// <summary>
        /// Set only after a successful write, so a failed merge restores the backup without
        /// deleting anything first.
        /// </summary>
        private FileInfo _mergedFile;
        private TaskProgressPercentHelper _taskProgressHelper;

        /// <summary>
        /// When a subclass assigns this before Install, the _sourceXml string is never read.
        /// </summary>
        protected XmlDocument SourceXmlDocument { get; set; }

        internal TaskProgressPercentHelper TaskProgressHelper
        {
            get { return _taskProgressHelper; }
            set
            {
                _taskProgressHelper = value;
                // The value is passed to every nested installer of this type, and their setters
                // pass it further down, so a whole tree shares one progress helper.
                foreach (var item in Installers)
                {
                    var mergeInstaller = item as MergeEPiXmlFileFromSourceXmlInstaller;
                    if (mergeInstaller != null)
                    {
                        mergeInstaller.TaskProgressHelper = value;
                    }
                }
            }
        }

        
        public MergeEPiXmlFileFromSourceXmlInstaller(InstallationManager installationManager, string sourceXml, string destinationFilePath)
        {
            _installationManager = installationManager;
            _sourceXml = sourceXml;
            _destinationFilePath = destinationFilePath;
        }


        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            XmlDocument sourceDocument;

            if (SourceXmlDocument == null)
            {
                // A null or empty string is rejected before parsing, so it reports a missing
                // parameter rather than a parse error.
                if(String.IsNullOrEmpty(_sourceXml))
                {
                    throw new InvalidOperationException("The SourceXml parameter is not supplied");
                }

                sourceDocument = new XmlDocument();
                try
                {
                    sourceDocument.LoadXml(_sourceXml);
                    // The property is assigned only after a successful parse, so a failed load
                    // leaves it null.
                    SourceXmlDocument = sourceDocument;
                }
                catch(Exception ex)
                {
                    throw new InvalidOperationException("The sourceXml cannot be loaded as xml. " + ex.Message, ex);
                }
            }


            var destinationFile = new FileInfo(_destinationFilePath);
            // A missing destination fails before any backup is taken, so Rollback has nothing to
            // restore.
            if (!destinationFile.Exists)
            {
                throw new InvalidOperationException(String.Format("The destination file '{0}' does not exists.", _destinationFilePath));
            }

            var destinationDocument = new XmlDocument();
            try
            {
                destinationDocument.Load(destinationFile.FullName);
            }
            catch(Exception ex)
            {
                throw new InvalidOperationException(String.Format("The destination file '{0}' cannot be loaded as xml. {1}", _destinationFilePath, ex.Message), ex);
            }


            // The backup is taken after the destination has parsed and before it is overwritten,
            // so the file on disk is still the original.
            BackupFile(destinationFile.FullName);

            // The merge happens in memory on the destination's root element, and a false result
            // aborts before the file is written.
            if(!XmlUtil.MergeXml(destinationDocument.DocumentElement, SourceXmlDocument.DocumentElement))
            {
                throw new ApplicationException(string.Format("Error merging Xml source to destination document '{0}'.", _destinationFilePath));
            }

            // Overwrites the destination in place.
            using (XmlTextWriter xmlTextWriter = new XmlTextWriter(destinationFile.FullName, Encoding.UTF8))
			{
				xmlTextWriter.Formatting = Formatting.Indented;
				destinationDocument.Save(xmlTextWriter);
			}

            // Refresh updates the cached file information to reflect the new write.
            destinationFile.Refresh();
            _mergedFile = destinationFile;

            _installationManager.WriteProgress(ProgressType.Verbose, string.Format(("Merged xml into {0}"), destinationFile.Name));
            if (_taskProgressHelper != null)
            {
                // The progress step is taken only when a helper was assigned through
                // TaskProgressHelper.
                _taskProgressHelper.StepPercentComplete();
            }
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
            try
            {
                // Nothing is done when Install failed before the backup was taken.
                if (_backedUpDestinationFile != null)
                {
                    if (_mergedFile != null)
                    {
                        // The merged file is deleted before the backup is restored over its path.
                        _mergedFile.Delete();
                    }

                    _backedUpDestinationFile.Restore();
                }
            }
            catch (Exception exception)
            {
                // Rollback failures are reported but not rethrown, so the rest of the rollback can
                // go on.
                _installationManager.WriteProgress(exception, String.Format("Failed to rollback merge xml file of files from {0} to {1}", _backedUpDestinationFile, _destinationFilePath));
            }
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
            if (_backedUpDestinationFile != null)
            {
                // After a successful commit the backup is no longer needed.
                _backedUpDestinationFile.Delete();
            }
        }
        
        private void BackupFile(string targetFilePath)
        {
            _backedUpDestinationFile = new FileBackup(new FileInfo(targetFilePath));
            _backedUpDestinationFile.Backup();
        }
    }
}
