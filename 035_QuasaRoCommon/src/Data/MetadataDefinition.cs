using System;
using System.Collections.Generic;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// A kind of metadata (a column): its name, value type and origin.
    /// </summary>
    [Serializable]
    public class MetadataDefinition : IItem<int>
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public MetadataTypes MetadataType { get; set; }

        public MetadataDefinitionTypes MetadataDefinitionType { get; set; }

        public bool IsReadOnly { get; set; }

        public bool IsMultilingual { get; set; }

        public string SymbolKey { get; set; }

        public bool HasSymbolKey()
        {
            return !string.IsNullOrWhiteSpace(SymbolKey);
        }

        /// <summary>
        /// Definitions whose values are copied into this one, by priority. Filled only when the
        /// query asks for it.
        /// </summary>
        public List<MetadataDefinitionMapping> SourceMetadataDefinitions { get; set; }

        public MetadataDefinition()
        {
        }

        /// <summary>
        /// The mapping list is copied into a new list; the mappings themselves are shared.
        /// </summary>
        public MetadataDefinition(MetadataDefinition definition)
        {
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }
            Id = definition.Id;
            Name = definition.Name;
            Description = definition.Description;
            MetadataType = definition.MetadataType;
            MetadataDefinitionType = definition.MetadataDefinitionType;
            IsReadOnly = definition.IsReadOnly;
            IsMultilingual = definition.IsMultilingual;
            SymbolKey = definition.SymbolKey;
            SourceMetadataDefinitions = definition.SourceMetadataDefinitions == null ? null : new List<MetadataDefinitionMapping>(definition.SourceMetadataDefinitions);
        }
    }

    [Serializable]
    public class MetadataDefinitionMapping
    {
        public MetadataDefinition MetadataDefinition { get; set; }

        public int Priority { get; set; }
    }
}
