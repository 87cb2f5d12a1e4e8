namespace QuasaRo.Common.Data.Query
{
    /// <summary>
    /// The flag is a public field, not a property, and defaults to false.
    /// </summary>
    [System.Serializable]
    public class MetadataDefinitionPopulationQuery
    {
        /// <summary>
        /// Indicates whether metadata definitions are fetched from source objects or versions
        /// </summary>
        public bool SourceMetadataDefinitions;
    }
}
