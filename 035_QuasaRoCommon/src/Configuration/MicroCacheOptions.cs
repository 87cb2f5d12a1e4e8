using System;

namespace QuasaRo.Common.Configuration
{
    /// <summary>
    /// CacheDuration and CleanupThreshold have no legacy element, so only the newer configuration
    /// can change them.
    /// </summary>
    [Serializable]
    public class MicroCacheOptions
    {
        /// <summary>
        /// Returns true if micro cache should be enabled.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// MicroCache sliding expiration time in seconds. Default = 10 seconds
        /// </summary>
        public int CacheDuration { get; set; } = 10;

        /// <summary>
        /// Number of GET requests that causes microcache service to cleanup expired items from the cache. Default = 10000
        /// </summary>
        public int CleanupThreshold { get; set; } = 10000;
    }
}
