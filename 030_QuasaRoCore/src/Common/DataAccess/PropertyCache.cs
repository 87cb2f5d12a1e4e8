/*
 * Lazily builds one value per instance and rebuilds it after invalidation. When the shared object
 * cache is out of process, a timestamp stored under "propertycache#<name>#modified" coordinates
 * processes. Invalidate writes the current time to it, and each Value read compares that stamp
 * with the local build time and rebuilds the value when the stamp is newer. With an in-process
 * cache, only the local null check applies.
 */
using System;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Lib.StructureMap;

namespace QuasaRo.Core.Common.DataAccess
{
    public class PropertyCache<T>
        where T : class
    {
        private CacheHelper _cache;
        private CacheHelper CacheHelper => _cache ?? (_cache = new CacheHelper(IVObjectFactory.GetInstance<IObjectCache>(), typeof(IObjectCache), _cachePrefix));

        private readonly string _cachePrefix;
        private readonly Func<T> _createFunc;
        private readonly string _cacheKey;
        private DateTime _lastLocalMod;

        public PropertyCache(string name, Func<T> createFunc, string cachePrefix = null)
        {
            _cachePrefix = cachePrefix;
            _createFunc = createFunc;
            _cacheKey = "propertycache#" + name + "#modified";
            _lastLocalMod = DateTime.UtcNow;
        }

        private T _value;

        public void Invalidate()
        {
            _value = null;
            if (CacheHelper.IsOutOfProcess)
            {
                CacheHelper.AddOrUpdate(_cacheKey, DateTime.UtcNow);
            }
        }

        public T Value
        {
            get
            {
                if (CacheHelper.IsOutOfProcess)
                {
                    var lastMod = CacheHelper.GetOrCreate(_cacheKey, () =>
                    {
                        _lastLocalMod = DateTime.UtcNow;
                        return _lastLocalMod;
                    });
                    // Example: if the value was built at t=0 and another process invalidates at
                    // t=5, this read sees 5 as later than 0, drops the value and rebuilds it.
                    if (lastMod.Subtract(_lastLocalMod).TotalMilliseconds > 0)
                    {
                        _value = null;
                    }
                }
                // A null result is not kept, so createFunc runs again on every read until it
                // returns a value.
                if (_value == null)
                {
                    _value = _createFunc();
                    _lastLocalMod = DateTime.UtcNow;
                }
                return _value;
            }
        }
    }
}
