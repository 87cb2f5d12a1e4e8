namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// One metadata change of a version: the value before (null when created) and after (null
    /// when deleted).
    /// </summary>
    public class MetadataCacheArgs
    {
        public int VersionId { get; set; }

        public MetadataInfo MetadataBefore { get; set; }

        public MetadataInfo MetadataAfter { get; set; }
    }
}
