/*
 * Holds one metadata entry read from media content, with its name, value, description, language
 * and type classification.
 */
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.Analysers.Data
{
    public class RawMetadata
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public string Description { get; set; }
        public string LanguageCode { get; set; }
        public MetadataDefinitionTypes DefinitionType { get; set; }
        public MetadataTypes Type { get; set; }

        public override string ToString()
        {
            // Renders as "{Type} {DefinitionType} {Name}={Value}", putting <NoName> or <null> in
            // place of a missing name or value.
            return $"{Type} {DefinitionType} {Name ?? "<NoName>"}={Value ?? "<null>"}";
        }
    }
}
