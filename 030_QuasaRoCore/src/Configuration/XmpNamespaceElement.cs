/*
 * A configuration element for the XML namespaces used in XMP metadata, preloaded with four default
 * namespace entries.
 */
using System.Configuration;

namespace QuasaRo.Core.Configuration
{
    public class XmpNamespaceElement : ConfigurationElement
    {
        private const string XmlNamespacesKey = "xmlNamespaces";

        private NameValueConfigurationCollection _xmlNamespaces;
        /// <summary>
        /// Each default entry uses the namespace string as its name and has a null value; the same
        /// element objects are added to every new instance's collection.
        /// </summary>
        private static readonly NameValueConfigurationCollection DefaultXmlNamespaces = new NameValueConfigurationCollection()
        {
            new NameValueConfigurationElement("http://ns.adobe.com/xap/1.0/", null),
            new NameValueConfigurationElement("http://purl.org/dc/elements/1.1/", null),
            new NameValueConfigurationElement("http://media-library.example/xmp/1.0/", null),
            new NameValueConfigurationElement("http://media-library.example/xmp/1.0/core/", null)
        };

        public XmpNamespaceElement()
        {
            // Defaults are added at construction, so even a bare instance, such as the fallback in
            // MetadataConfigurationElement, already lists the four namespaces.
            InitializeDefault();
        }

        protected override void InitializeDefault()
        {
            var ns = (NameValueConfigurationCollection)this[XmlNamespacesKey];
            foreach(NameValueConfigurationElement nve in DefaultXmlNamespaces)
            {
                ns.Add(nve);
            }
        }

        [ConfigurationProperty(XmlNamespacesKey, IsRequired = true)]
        public NameValueConfigurationCollection XmlNamespaces
        {
            get
            {
                if (_xmlNamespaces == null)
                {
                    // Cached on first read; if the store holds no collection, an empty one is
                    // created and stored, so later reads and the configuration share it.
                    _xmlNamespaces = (NameValueConfigurationCollection)this[XmlNamespacesKey];
                    if (_xmlNamespaces == null)
                    {
                        this[XmlNamespacesKey] = _xmlNamespaces = new NameValueConfigurationCollection();
                    }
                }
                return _xmlNamespaces;
            }
        }
    }
}
