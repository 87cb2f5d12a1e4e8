/*
 * Builds a CacheHelper over a cache resolved from the IVObjectFactory container by CacheType,
 * optionally wraps an out-of-process cache in OutOfProcessCacheWithMicroCache, and prefixes every
 * key with the configured application cache prefix.
 */
using System;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Cache;
using QuasaRo.Core.Configuration;

namespace QuasaRo.Core
{
    public class CoreCacheHelper : CacheHelper
    {
        /// <summary>
        /// Uses the given cache as it is, without resolving or wrapping anything; GetKey still adds
        /// the prefix.
        /// </summary>
        public CoreCacheHelper(IObjectCache objectCache, Type type)
            : base(objectCache, type, null)
        {
        }

        public CoreCacheHelper(Type type, CacheType cacheType = CacheType.Default, bool enableMicroCache = false)
            : base(GetCache(cacheType, enableMicroCache), type, null)
        {
        }


        private static IObjectCache GetCache(CacheType cacheType, bool enableMicroCache = false)
        {
            IObjectCache baseCache;

            switch (cacheType)
            {
                case CacheType.InProcess:
                    baseCache = IVObjectFactory.GetInstance<IInProcessObjectCache>();
                    break;
                case CacheType.OutOfProcess:
                    baseCache = IVObjectFactory.GetInstance<IOutOfProcessObjectCache>();
                    break;
                default:
                    baseCache = IVObjectFactory.GetInstance<IObjectCache>();
                    break;
            }

            if (enableMicroCache)
            {
                // Only a resolved cache that implements IOutOfProcessObjectCache gets wrapped, so
                // an in-process cache ignores enableMicroCache, while a Default cache is wrapped
                // whenever its registered implementation is out-of-process.
                if (baseCache is IOutOfProcessObjectCache outOfProcessObjectCache)
                {
                    baseCache = new OutOfProcessCacheWithMicroCache(outOfProcessObjectCache, MicroCacheFactory.Instance);
                }
            }

            return baseCache;
        }

        protected override string GetKey(string name)
        {
            // A null CachePrefix counts as empty, so keys are then exactly what the base produces.
            return (ApplicationSettings.Instance.CachePrefix ?? string.Empty) + base.GetKey(name);
        }
    }
}
