/*
 * Exposes a metadata configuration element's XMP namespace element and its allowed mapping list,
 * both read lazily from the configuration and cached.
 */
using QuasaRo.Core.Conversion;
using System.Configuration;

namespace QuasaRo.Core.Configuration
{
    public class MetadataConfigurationElement : ConfigurationElement
    {
        private XmpNamespaceElement _xmpNamespace;
        private NameValueConfigurationCollection _allowedMappings;

        private const string AllowedMappingsKey = "allowedMappings";
        private const string XmpNamespaceKey = "xmp";

        [ConfigurationProperty(XmpNamespaceKey, IsRequired = false)]
        public XmpNamespaceElement XmpNamespace
        {
            // When the configuration has no xmp element, a new XmpNamespaceElement with its
            // defaults is created and cached, but it is not stored back into this element.
            get => _xmpNamespace ?? (_xmpNamespace = this[XmpNamespaceKey] as XmpNamespaceElement ?? new XmpNamespaceElement());
            set
            {
                this[XmpNamespaceKey] = value;
                // Clearing the cache makes the next read pick up the value just assigned.
                _xmpNamespace = null;
            }
        }

        [ConfigurationProperty(AllowedMappingsKey, IsRequired = false)]
        public NameValueConfigurationCollection AllowedMappings
        {
            get
            {
                if (_allowedMappings == null)
                {
                    var mappings = this[AllowedMappingsKey] as NameValueConfigurationCollection;
                    // A missing or empty list falls back to
                    // MetadataMappingConfiguration.DefaultMappings, so an empty configured list
                    // behaves like an absent one.
                    if (mappings == null || mappings.Count == 0)
                    {
                        mappings = MetadataMappingConfiguration.DefaultMappings;
                    }
                    _allowedMappings = mappings;
                }
                return _allowedMappings;
            }
            set
            {
                this[AllowedMappingsKey] = value;
                _allowedMappings = null;
            }
        }
    }
}
