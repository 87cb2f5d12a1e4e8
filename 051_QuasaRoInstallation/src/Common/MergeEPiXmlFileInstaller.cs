/*
 * Variant of the merge installer that reads the XML source from a file instead of a string, loads
 * it into SourceXmlDocument, and then lets the base installer do the merge.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using EPiServer.Install;
using EPiServer.Install.UI;

namespace QuasaRo.Installation.Common
{
    public class MergeEPiXmlFileInstaller : MergeEPiXmlFileFromSourceXmlInstaller
    {
        private readonly string _sourceFilePath;

        public MergeEPiXmlFileInstaller(InstallationManager installationManager, string sourceFilePath, string destinationFilePath) 
            : base(installationManager, null, destinationFilePath)
        {
            _sourceFilePath = sourceFilePath;
        }

        public override void Install(IDictionary stateSaver)
        {
            var sourceFile = new FileInfo(_sourceFilePath);
            // The source is checked before base.Install runs, so a bad source fails before the
            // destination is backed up.
            if (!sourceFile.Exists)
            {
                throw new InvalidOperationException(String.Format("The source file '{0}' does not exists.", _sourceFilePath));
            }

            var sourceDocument = new XmlDocument();
            try
            {
                sourceDocument.Load(sourceFile.FullName);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(String.Format("The source file '{0}' cannot be loaded as xml. {1}", _sourceFilePath, ex.Message), ex);
            }

            // Must be set before base.Install; otherwise the base installer would throw because
            // the source string is null.
            SourceXmlDocument = sourceDocument;

            base.Install(stateSaver);

        }
    }
}
