using QuasaRo.Common.Data.Caching;

namespace QuasaRo.Core.Common.Cache
{
    public static class ObjectCacheFactory
    {
        /// <summary>
        /// Instance should be set to an object that provides the
        /// <see cref="QuasaRo.Common.Data.Caching.IObjectCache"/> interface.        
        /// </summary>
        public static IObjectCache ObjectCache { get; internal set; }
    }
}
