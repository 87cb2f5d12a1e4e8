using Newtonsoft.Json;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.DataExchangePlugin.Store
{
    /// <summary>
    /// Metadata as sent in a member value (multi-valued metadata keeps its whole value).
    /// </summary>
    public class DynamicMetadata
    {
        [JsonProperty(PropertyName = "metadataDefinitionId")]
        public int MetadataDefinitionId { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "languageId")]
        public int? LanguageId { get; set; }

        [JsonProperty(PropertyName = "value")]
        public object Value { get; set; }

        public DynamicMetadata()
        {
        }

        public DynamicMetadata(Metadata metadata)
        {
            MetadataDefinitionId = metadata.MetadataDefinitionId;
            Name = metadata.Name;
            LanguageId = metadata.LanguageId;
            Value = metadata.Value;
        }
    }
}
