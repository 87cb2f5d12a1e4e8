/*
 * Reads and writes a whole license file: an XML list of LicenseData entries looked up by name.
 * Loading goes through one cached serializer that carries RestrictionList's overrides, so nested
 * restrictions come back as their concrete types. Files can be read from a path, a stream or a
 * string, and written to a path or a string.
 */
#region Using directives

using QuasaRo.Common.Lib.IO;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

#endregion

namespace QuasaRo.Core.License.Valnomex {
    public class LicenseFile {
        private List<LicenseData> _licenses = new List<LicenseData>();
        private static XmlSerializer _serializer;

        public LicenseFile() { }

        public int Count => _licenses.Count;

        /// <summary>
        /// Returns the first entry whose Name matches, or null. LicenseRuntime passes that null on
        /// to its callers.
        /// </summary>
        public LicenseData this[string licenseName] {
            get {
                foreach (var d in _licenses) {
                    if (d.Name == licenseName) {
                        return d;
                    }
                }
                return null;
            }
        }

        [XmlElement("Licenses")]
        public List<LicenseData> XMLLicenses {
            // Public only so XmlSerializer can write each entry as a "Licenses" element; it is the
            // same list the indexer searches.
            get => _licenses;
            set => _licenses = value;
        }

        private static XmlSerializer Serializer {
            get {
                if (_serializer == null) {
                    _serializer = new XmlSerializer(typeof(LicenseFile), RestrictionList.XmlAttributeOverrides);
                }

                return _serializer;
            }
        }

        public static LicenseFile GetFromXmlFile(string path) {
            // The encoding is found from the file first and passed to Load, which decides how the
            // reader is built.
            var textEncoding = IOUtil.GetTextFileEncoding(path);

            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                return Load(fs, textEncoding);
            }
        }

        public static LicenseFile Load(System.IO.Stream stream, Encoding encoding) {
            XmlReader xmlReader = null;
            LicenseFile lf;
            try {
                // For null or Unicode, the plain reader detects the encoding itself; any other
                // encoding is forced through a parser context.
                if (encoding == null || encoding == Encoding.Unicode) {
                    xmlReader = new XmlTextReader(stream);
                } else {
                    var context = new XmlParserContext(null, null, "", XmlSpace.Default, encoding);
                    xmlReader = new XmlTextReader(stream, XmlNodeType.Document, context);
                }
                lf = (LicenseFile)Serializer.Deserialize(xmlReader);
            } finally {
                // Closed in finally so the reader is released even when deserialization throws.
                // The caller's stream is closed with it.
                xmlReader?.Close();
            }
            return lf;
        }

        public static LicenseFile LoadFromXml(string xml) {
            using (var stringReader = new StringReader(xml)) {
                using (XmlReader xmlReader = new XmlTextReader(stringReader)) {
                    return (LicenseFile)Serializer.Deserialize(xmlReader);
                }
            }
        }

        public void SaveToXmlFile(string path) {
            using (var fs = File.Open(path, FileMode.Create, FileAccess.Write, FileShare.None)) {
                // Written as UTF-8 with tab indentation. FileMode.Create truncates any existing
                // file.
                var settings = new XmlWriterSettings {
                    Encoding = Encoding.UTF8,
                    Indent = true,
                    IndentChars = "\t"
                };

                using (var writer = XmlWriter.Create(fs, settings)) {
                    Serializer.Serialize(writer, this);
                }
            }
        }

        public string SaveToXmlString() {
            var sw = new StringWriter();

            var settings = new XmlWriterSettings {
                OmitXmlDeclaration = true,
                Encoding = Encoding.UTF8,
                Indent = true,
                IndentChars = "  "
            };
            // The declaration is written by hand and the writer is told to omit its own, so the
            // string starts with exactly one utf-8 declaration.
            sw.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");

            using (var writer = XmlWriter.Create(sw, settings)) {
                Serializer.Serialize(writer, this);
            }
            return sw.ToString();
        }

        public void SetLicense(LicenseData license) {
            // Removes every entry with the same name. The index steps back after each removal so
            // the next item is not skipped. The new license is then appended, which keeps names
            // unique even if the list held duplicates.
            for (var i = 0; i < _licenses.Count; i++) {
                var l = _licenses[i];
                if (l.Name == license.Name) {
                    _licenses.Remove(l);
                    i--;
                }
            }

            _licenses.Add(license);
        }
    }
}
