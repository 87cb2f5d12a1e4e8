using QuasaRo.Common.Data.Caching;

namespace QuasaRo.Core.Common.Cache
{ 
    /// <summary>
    /// Provides the cache instance that you can use to
    /// access the micro cache.
    /// </summary>
    public static class MicroCacheFactory
    {
        /// <summary>
        /// Shares the MicroCache registered in the container; null outside the bootstrapped
        /// lifetime.
        /// </summary>
        public static MicroCache Instance { get; set; }
    }
}
