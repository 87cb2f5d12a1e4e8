using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models.Search
{
    /// <summary>
    /// A metadata field the library search can filter on. Built-in properties have the negative
    /// ids of <see cref="MediaMetadataOptionPropertyAssignedId"/>.
    /// </summary>
    public class MediaMetadataSearchOption
    {
        public int MetadataDefinitionId { get; set; }

        public string MetadataName { get; set; }

        public MetadataTypes MetadataType { get; set; }
    }
}
