/*
 * Configuration section holding the folder collection. Besides normal app-config loading, it can
 * be read from a standalone XML file and written back to one under the root element folderStorage.
 */
using System.Configuration;
using System.IO;
using System.Text;
using System.Xml;

namespace QuasaRo.Core.Storage.FolderStorage
{
    public class FolderStorageConfigurationSection : ConfigurationSection
    {
        [ConfigurationProperty("folders", IsDefaultCollection = true)]
        public FolderConfigurationElementCollection Folders
        {
            get => (FolderConfigurationElementCollection) this["folders"];
            set => this["folders"] = value;
        }

        public static FolderStorageConfigurationSection ReadFromXmlFile(string filename)
        {
            int numSkip = 0;
            // Entity resolution is turned off. The first pass only counts how many reads it takes
            // to reach the first element.
            using (var reader = new XmlTextReader(new FileStream(filename, FileMode.Open, FileAccess.Read)) { XmlResolver = null })
            {
                while (reader.NodeType != XmlNodeType.Element)
                {
                    numSkip++;
                    reader.Read();
                }

            }

            using (var reader = new XmlTextReader(new FileStream(filename, FileMode.Open, FileAccess.Read)) { XmlResolver = null })
            {
                // The second reader is advanced one read fewer than that count before
                // DeserializeSection is called on it.
                while (--numSkip > 0)
                {
                    reader.Read();
                }

                var section = new FolderStorageConfigurationSection();

                section.DeserializeSection(reader);

                return section;
            }
        }

        public void SaveToXmlFile(string filename)
        {
            using (var writer = new XmlTextWriter(filename, Encoding.UTF8))
            {
                writer.Formatting = Formatting.Indented;
                writer.WriteStartDocument();

                // The element name matches the section name that FolderStorageConfigurationHelper
                // looks up.
                SerializeToXmlElement(writer, "folderStorage");

                writer.Flush();
            }

        }
    }
}
