/*
 * Puts a MicroCache in front of an out-of-process cache. Reads try the local entry first and fall
 * back to the remote cache. GetOrCreate keeps what the remote call returns locally for the
 * MicroCache's own duration, while the sliding and absolute expiry functions reach only the remote
 * cache. Writes and removals invalidate the local copy before they change the remote one.
 */
using System;
using System.Threading.Tasks;

namespace QuasaRo.Common.Data.Caching
{
    [Serializable]
    public class OutOfProcessCacheWithMicroCache : IObjectCache
    {
        private readonly IOutOfProcessObjectCache _remoteCache;
        private readonly MicroCache _microCache;

        public OutOfProcessCacheWithMicroCache(IOutOfProcessObjectCache remoteCache, MicroCache microCache)
        {
            _remoteCache = remoteCache;
            _microCache = microCache;
        }

        public object Get(string name)
        {
            var result = _microCache.Get(name);
            return result ?? _remoteCache.Get(name);
        }

        public T GetOrCreate<T>(string name, Func<T, TimeSpan> slidingExpirationFunc, Func<T, DateTime> absoluteExpirationFunc, Func<T> createAction)
        {
            // On a local miss the remote GetOrCreate runs, and it calls createAction only when the
            // remote cache lacks the name.
            return _microCache.GetOrCreate(name, key => _remoteCache.GetOrCreate(key, slidingExpirationFunc, absoluteExpirationFunc, createAction));
        }

        public async Task<T> GetOrCreateAsync<T>(string name, Func<T, TimeSpan> slidingExpirationFunc, Func<T, DateTime> absoluteExpirationFunc, Func<Task<T>> createAction)
        {
            return await _microCache.GetOrCreateAsync(name, async key => await _remoteCache.GetOrCreateAsync(key, slidingExpirationFunc, absoluteExpirationFunc, createAction)).ConfigureAwait(false);
        }

        public void Remove(string name)
        {
            _microCache.Invalidate(name);
            _remoteCache.Remove(name);
        }

        public void RemoveStartsWith(string value)
        {
            // MicroCache offers no removal by prefix, so every local entry is cleared.
            _microCache.Clear();
            _remoteCache.RemoveStartsWith(value);
        }

        public void Replace<T>(string name, TimeSpan slidingExpiration, DateTime absoluteExpiration, T value)
        {
            _microCache.Invalidate(name);
            _remoteCache.Replace(name, slidingExpiration, absoluteExpiration, value);
        }

        public bool TryGet(string name, out object value)
        {
            var result = _microCache.Get(name);
            if (result != null)
            {
                value = result;
                return true;
            }

            return _remoteCache.TryGet(name, out value);
        }

        public bool TryGetOrCreate<T>(string name, Func<T, TimeSpan> slidingExpirationFunc, Func<T, DateTime> absoluteExpirationFunc, Func<T> createAction, out T value)
        {
            var result = _microCache.Get(name);
            if (result != null)
            {
                value = (T)result;
                return true;
            }
            // A local miss goes to the remote cache, and the result is not copied into the
            // MicroCache.
            return _remoteCache.TryGetOrCreate(name, slidingExpirationFunc, absoluteExpirationFunc, createAction, out value);
        }
    }
}
