using System;

namespace QuasaRo.Common.Data.Caching
{
    /// <summary>
    /// Used to flag the desired type of cache
    /// </summary>
    [Flags]
    public enum CacheType
    {
        /// <summary>
        /// In process or out of process is decided by the system
        /// </summary>
        Default = 1,

        /// <summary>
        /// In process only. This cache entries are not serializable
        /// </summary>
        InProcess = 2,

        /// <summary>
        /// Out of process, potentially a remote cache. This cachce only support serializable entries
        /// </summary>
        OutOfProcess = 4,

        /// <summary>
        /// The cache registered as plain IObjectCache
        /// </summary>
        IObjectCache = 8,

        /// <summary>
        /// Every kind of cache
        /// </summary>
        All = Default | InProcess | OutOfProcess | IObjectCache,

        /// <summary>
        /// Entries kept for a medium, absolute time; the system decides the store
        /// </summary>
        MediumAbsolute = 16
    }
}
