/*
 * Implements the object cache over an IMemoryCache and stores each value with an absolute expiry,
 * a sliding expiry or neither. GetOrCreate and GetOrCreateAsync first read the cache without a
 * lock. On a miss they take a per-name semaphore from a static dictionary that every instance
 * shares, check the cache again, and only then run the creator and store its result, so concurrent
 * misses for one name create the value once. A hit may store the value again to restart its
 * sliding window, and each lookup is reported to CacheStatCounter with a hit flag.
 * RemoveStartsWith reaches the cache's non-public entry collection by reflection to find keys by
 * prefix.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;

namespace QuasaRo.Common.Data.Caching
{
    public class MemoryObjectCache : IObjectCache
    {
        private readonly IMemoryCache _cache;

        /// <summary>
        /// Over a memory cache of its own; the objectCache configuration creates providers by type name.
        /// </summary>
        public MemoryObjectCache() : this(new MemoryCache(new MemoryCacheOptions()))
        {
        }

        /// <summary>
        /// Rejects a null cache when the object is built, so later calls can use the field without
        /// checks.
        /// </summary>
        public MemoryObjectCache(IMemoryCache cache)
        {
            _cache =  cache ?? throw new ArgumentNullException(nameof(cache));
        }

        public void Remove(string name)
        {
            _cache.Remove(name);
        }

        /// <summary>
        /// Chooses one expiry. A real absolute expiration wins and the sliding value is then
        /// ignored; failing that, a real sliding window is set; when both equal the CacheHelper
        /// sentinels, the entry has no expiry. For example, a sliding time of 10 minutes together
        /// with an absolute time stores only the absolute time.
        /// </summary>
        public void Replace<T>(string name, TimeSpan slidingExpiration, DateTime absoluteExpiration, T value)
        {
            if (absoluteExpiration != CacheHelper.NoAbsoluteExpiration)
            {
                _cache.Set(name, value, absoluteExpiration);
            }
            else if (slidingExpiration != CacheHelper.NoSlidingExpiration)
            {
                _cache.Set(name, value, new MemoryCacheEntryOptions {SlidingExpiration = slidingExpiration});
            }
            else
            {
                _cache.Set(name, value);
            }
        }

        /// <summary>
        /// Collects every key that begins with the prefix and then removes each one through Remove.
        /// Keys are cast to string, and an empty prefix matches every key.
        /// </summary>
        public void RemoveStartsWith(string value)
        {
            // Tries two non-public property names on the cache itself, StringKeyEntriesCollection
            // first and then EntriesCollection.
            var cacheField = _cache.GetType().GetProperty("StringKeyEntriesCollection",
                                 System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) ??
                             _cache.GetType().GetProperty("EntriesCollection",
                                 System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            object entriesOwner = _cache;
            // When neither property exists, entriesOwner switches to the inner state object, so
            // that GetValue below reads the collection from that object and not from the cache.
            if (cacheField == null)
            {
                // Microsoft.Extensions.Caching.Memory 8 keeps the string-keyed entries in its
                // inner coherent state.
                entriesOwner = _cache.GetType().GetField("_coherentState",
                                 System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(_cache);
                cacheField = entriesOwner?.GetType().GetProperty("StringEntriesCollection",
                                 System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            }
            if (cacheField == null)
            {
                throw new ApplicationException(
                    "Cannot find property EntriesCollection on the IMemoryCache implementation");
            }

            var collection = cacheField.GetValue(entriesOwner);
            var entries = new List<ICacheEntry>();
            // Each item of the collection exposes a Value property that holds the ICacheEntry. The
            // entries are copied into a list before any key is removed.
            foreach (var cacheItem in (System.Collections.IEnumerable)collection)
            {
                var absEntry = (ICacheEntry)cacheItem.GetType().GetProperty("Value").GetValue(cacheItem, null);
                entries.Add(absEntry);
            }

            var cacheKeys = entries.Select(e => (string)e.Key);
            // Uses StartsWith with its default culture-sensitive comparison. ToList fixes the set
            // of keys before Remove changes the cache.
            var keys = cacheKeys.Where(s => s.StartsWith(value)).ToList();
			
			foreach(var key in keys)
			{
				Remove(key);
			} 
        }

        /// <summary>
        /// Holds one semaphore per cache name. The dictionary is static, so all instances share it.
        /// An entry is added on a locked miss and dropped after that call finishes.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks =
            new ConcurrentDictionary<string, SemaphoreSlim>();

        /// <summary>
        /// GetOrAdd hands back the existing semaphore when another caller already holds one for the
        /// name, so both callers wait on the same one. Each semaphore admits one holder at a time.
        /// </summary>
        private static SemaphoreSlim GetLock(string key)
        {
            return Locks.GetOrAdd(key, k => new SemaphoreSlim(1));
        }

        /// <summary>
        /// Removes the dictionary entry only if it still maps to this same semaphore, so a
        /// semaphore added later for the name stays in place.
        /// </summary>
        private static void TryToRemoveLock(string key, SemaphoreSlim sem)
        {
            if (Locks.TryGetValue(key, out var storedSemaphore) && storedSemaphore == sem)
                Locks.TryRemove(key, out var dummy);
        }

        /// <summary>
        /// Runs createAction only after a second cache read under the name's semaphore, so a value
        /// that another thread stored during the wait is reused. The expiry functions are applied
        /// to the value itself, on a hit as well as on creation.
        /// </summary>
        public T GetOrCreate<T>(string name,
                                Func<T, TimeSpan> slidingExpirationFunc,
                                Func<T, DateTime> absoluteExpirationFunc,
                                Func<T> createAction)
        {
            // Disposing the record at the end of the method reports the lookup. IsHit is set on
            // both paths that find a stored value.
            using var record = CacheStatCounter.Instance.Record(GetType(), name);
            var result = _cache.Get(name);
            // Get returns null for an absent entry, so a null result takes the miss path.
            if (result != null)
            {
                var resultT = (T)result;
                record.IsHit = true;
                var sliding = CacheHelper.NoSlidingExpiration;
                if (slidingExpirationFunc != null)
                {
                    sliding = slidingExpirationFunc(resultT);
                }

                // A hit restarts only the sliding window. An entry created with an absolute
                // expiration is not stored again, so its absolute expiry is kept.
                if (RestartsSliding(sliding, absoluteExpirationFunc, resultT))
                {
                    // With a sliding time of 5 minutes and no absolute function, a hit calls
                    // Replace with only the sliding value and stores the same object again. If the
                    // absolute function returns a real time, the entry is left untouched.
                    Replace(name, sliding, CacheHelper.NoAbsoluteExpiration, resultT);
                }

                return resultT;
            }

            var nameLock = GetLock(name);
            nameLock.Wait();
            try
            {
                // Check for cache value after lock was acquired.
                result = _cache.Get(name);
                if (result != null)
                {
                    var resultT = (T)result;
                    record.IsHit = true;
                    var sliding = CacheHelper.NoSlidingExpiration;
                    if (slidingExpirationFunc != null)
                    {
                        sliding = slidingExpirationFunc(resultT);
                    }

                    if (RestartsSliding(sliding, absoluteExpirationFunc, resultT))
                    {
                        Replace(name, sliding, CacheHelper.NoAbsoluteExpiration, resultT);
                    }
                }
                else
                {
                    // The value was still not available so create it
                    var cacheValue = createAction();
                    // When createAction returns null, nothing is stored, so the next call runs
                    // createAction again, and the null result is returned.
                    if (cacheValue != null)
                    {
                        var sliding = CacheHelper.NoSlidingExpiration;
                        if (slidingExpirationFunc != null)
                        {
                            sliding = slidingExpirationFunc(cacheValue);
                        }

                        var absolute = CacheHelper.NoAbsoluteExpiration;
                        if (absoluteExpirationFunc != null)
                        {
                            absolute = absoluteExpirationFunc(cacheValue);
                        }

                        Replace(name, sliding, absolute, cacheValue);
                        result = cacheValue;
                    }
                }
            }
            finally
            {
                nameLock.Release();
            }

            // Drops the lock entry after the release, so the dictionary does not keep a semaphore
            // for every name ever created.
            TryToRemoveLock(name, nameLock);
            return (T)result;
        }

        /// <summary>
        /// Follows the same flow as GetOrCreate but waits with WaitAsync and awaits createAction,
        /// so no thread is blocked while another caller creates the value.
        /// </summary>
        public async Task<T> GetOrCreateAsync<T>(string name,
                                                 Func<T, TimeSpan> slidingExpirationFunc,
                                                 Func<T, DateTime> absoluteExpirationFunc,
                                                 Func<Task<T>> createAction)
        {
            using var record = CacheStatCounter.Instance.Record(GetType(), name);
            var result = _cache.Get(name);
            if (result != null)
            {
                var resultT = (T)result;
                record.IsHit = true;
                var sliding = CacheHelper.NoSlidingExpiration;
                if (slidingExpirationFunc != null)
                {
                    sliding = slidingExpirationFunc(resultT);
                }

                if (RestartsSliding(sliding, absoluteExpirationFunc, resultT))
                {
                    Replace(name, sliding, CacheHelper.NoAbsoluteExpiration, resultT);
                }

                return resultT;
            }

            var nameLock = GetLock(name);
            await nameLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Check for cache value after lock was acquired.
                result = _cache.Get(name);
                if (result != null)
                {
                    var resultT = (T)result;
                    record.IsHit = true;
                    var sliding = CacheHelper.NoSlidingExpiration;
                    if (slidingExpirationFunc != null)
                    {
                        sliding = slidingExpirationFunc(resultT);
                    }

                    if (RestartsSliding(sliding, absoluteExpirationFunc, resultT))
                    {
                        Replace(name, sliding, CacheHelper.NoAbsoluteExpiration, resultT);
                    }
                }
                else
                {
                    // The value was still not available so create it.
                    var cacheValue = await createAction().ConfigureAwait(false);
                    if (cacheValue != null)
                    {
                        var sliding = CacheHelper.NoSlidingExpiration;
                        if (slidingExpirationFunc != null)
                        {
                            sliding = slidingExpirationFunc(cacheValue);
                        }

                        var absolute = CacheHelper.NoAbsoluteExpiration;
                        if (absoluteExpirationFunc != null)
                        {
                            absolute = absoluteExpirationFunc(cacheValue);
                        }

                        Replace(name, sliding, absolute, cacheValue);
                        result = cacheValue;
                    }
                }
            }
            finally
            {
                nameLock.Release();
            }

            TryToRemoveLock(name, nameLock);
            return (T)result;
        }

        /// <summary>Whether a hit stores the entry again to restart its sliding window (see GetOrCreate).</summary>
        private static bool RestartsSliding<T>(TimeSpan sliding, Func<T, DateTime> absoluteExpirationFunc, T value) =>
            sliding != CacheHelper.NoSlidingExpiration &&
            (absoluteExpirationFunc == null || absoluteExpirationFunc(value) == CacheHelper.NoAbsoluteExpiration);

        /// <summary>
        /// Returns true on every call, including when the created value is null.
        /// </summary>
        public bool TryGetOrCreate<T>(string name,
                                      Func<T, TimeSpan> slidingExpirationFunc,
                                      Func<T, DateTime> absoluteExpirationFunc,
                                      Func<T> createAction,
                                      out T value)
        {
            value = GetOrCreate(name, slidingExpirationFunc, absoluteExpirationFunc, createAction);
            return true;
        }

        public object Get(string name)
        {
            using var record = CacheStatCounter.Instance.Record(GetType(), name);
            var result = _cache.Get(name);
            record.IsHit = result != null;
            return result;
        }

        /// <summary>
        /// Returns true even when nothing is stored, so callers must test value for null.
        /// </summary>
        public bool TryGet(string name, out object value)
        {
            value = Get(name);
            return true;
        }
    }
}
