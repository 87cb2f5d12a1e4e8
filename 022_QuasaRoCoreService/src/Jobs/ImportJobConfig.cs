/*
 * Settings for one import: the source container and its connection, the target vault, how blobs
 * are matched to assets, and how duplicates are handled.
 */
namespace QuasaRo.Core.Service.Jobs
{
    public class ImportJobConfig
    {
        public int TargetVaultId { get; set; }
        public string SourceContainerName { get; set; }
        public string StorageAccountConnectionString { get; set; }
        public string AssetIdentifier { get; set; }
        public bool AllowDuplicateAssets { get; set; }
        public bool ScanAssetsInTargetVaultOnly { get; set; }
    }
}
