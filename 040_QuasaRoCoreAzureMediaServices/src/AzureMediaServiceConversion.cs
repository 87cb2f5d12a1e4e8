using QuasaRo.Core.Lantavan.Play;

namespace QuasaRo.Core.AzureMediaServices
{
    /// <summary>
    /// One conversion of an asset kept in the storage value: the running job, then the output asset.
    /// LocatorUrl holds the streaming path of a video conversion, the start of a thumbnail conversion
    /// and the (lowercased) language of an audio analysis.
    /// </summary>
    public class AzureMediaServiceConversion
    {
        public JobInfo JobInfo { get; set; }

        public string AssetName { get; set; }

        public string LocatorUrl { get; set; }

        public VideoServiceTier? Tier { get; set; }

        public string ThumbnailBlobNameInConversionAsset { get; set; }

        /// <summary>
        /// Key frame interval in seconds the conversion was encoded with.
        /// </summary>
        public double? KeyFrameInterval { get; set; }
    }
}
