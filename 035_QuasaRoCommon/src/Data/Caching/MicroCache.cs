/*
 * Keeps short-lived values in a concurrent dictionary and marks each entry with an expiry time,
 * leaving a stale entry in place. GetOrCreate refills an entry that is new or expired by calling
 * the creator. When the entry count passes the cleanup threshold, all entries are cleared. Two
 * clearings closer together than the default duration switch the cache off, after which
 * GetOrCreate goes straight to the creator and Get returns null.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using QuasaRo.Common.Configuration;

namespace QuasaRo.Common.Data.Caching
{
    [Serializable]
    public class MicroCache
    {
        private readonly ConcurrentDictionary<string, CacheEntry> _cache = new ConcurrentDictionary<string, CacheEntry>();
        private readonly TimeSpan _cacheDuration;
        private readonly int _cleanupThreshold;
        /// <summary>
        /// Starts at MinValue, so the gap measured at the first clearing is very large.
        /// </summary>
        private DateTime _lastCleanup = DateTime.MinValue;
        private readonly ILogger<MicroCache> _logger;

        public MicroCache(MicroCacheOptions options, ILogger<MicroCache> logger)
        {
            // Reads CacheDuration as seconds; for example, 30 makes an entry expire 30 seconds
            // after it is filled.
            _cacheDuration = TimeSpan.FromSeconds(options.CacheDuration);
            _cleanupThreshold = options.CleanupThreshold;
            _logger = logger;
            Enabled = options.Enabled;
        }

        public bool Enabled { get; set; }

        private class CacheEntry
        {
            public DateTime? Expires;

            public object Value;

            /// <summary>
            /// An entry without an expiry counts as expired, which covers both new and invalidated
            /// entries. The comparison uses local time.
            /// </summary>
            public bool IsExpired => !Expires.HasValue || DateTime.Now > Expires.Value;
        }

        public T GetOrCreate<T>(string name, Func<string, T> creator, TimeSpan? cacheDuration = null)
        {
            if (!Enabled)
            {
                return creator(name);
            }
            CleanupCache();
            using var record = CacheStatCounter.Instance.Record(GetType(), name);
            // A new name gets an empty entry, which is expired and so takes the miss path.
            var cacheEntry = _cache.GetOrAdd(name, key => new CacheEntry());
            var cacheMiss = cacheEntry.IsExpired;
            if (cacheMiss)
            {
                // If creator throws, the entry stays expired and the next call tries again.
                var target = creator(name);
                cacheEntry.Value = target;
                var duration = _cacheDuration;
                if (cacheDuration.HasValue)
                {
                    duration = cacheDuration.Value;
                }
                cacheEntry.Expires = DateTime.Now.Add(duration);
            }
            record.IsHit = !cacheMiss;
            return (T) cacheEntry.Value;
        }

        public async Task<T> GetOrCreateAsync<T>(string name, Func<string, Task<T>> creator, TimeSpan? cacheDuration = null)
        {
            if (!Enabled)
            {
                return await creator(name);
            }
            CleanupCache();
            using var record = CacheStatCounter.Instance.Record(GetType(), name);
            var cacheEntry = _cache.GetOrAdd(name, key => new CacheEntry());
            var cacheMiss = cacheEntry.IsExpired;
            if (cacheMiss)
            {
                var target = await creator(name);
                cacheEntry.Value = target;
                var duration = _cacheDuration;
                if (cacheDuration.HasValue)
                {
                    duration = cacheDuration.Value;
                }
                cacheEntry.Expires = DateTime.Now.Add(duration);
            }
            record.IsHit = !cacheMiss;
            return (T) cacheEntry.Value;
        }

        public object Get(string name)
        {
            if (!Enabled)
            {
                return null;
            }
            CleanupCache();
            using var record = CacheStatCounter.Instance.Record(GetType(), name);
            if (!_cache.TryGetValue(name, out var value))
            {
                return null;
            }

            if (value.IsExpired)
            {
                return null;
            }

            record.IsHit = true;
            return value.Value;
        }

        private void CleanupCache()
        {
            if (_cache.Count > _cleanupThreshold)
            {
                _cache.Clear();
                var lastTrigger = _lastCleanup;
                _lastCleanup = DateTime.Now;
                // For example, two clearings 40 seconds apart with a 60-second duration disable
                // the cache. A per-call cacheDuration does not change this comparison.
                if (_lastCleanup.Subtract(lastTrigger) < _cacheDuration)
                {
                    _logger?.LogWarning("Cleanup has been triggered too frequent. Will disable MicroCache to prevent problems.");
                    Enabled = false;
                }
            }
        }

        public void Invalidate(string name)
        {
            if (_cache.TryGetValue(name, out var value))
            {
                // Keeps the entry but removes its expiry, so the next GetOrCreate refills it.
                // Names that are not present are ignored.
                value.Expires = null;
            }
        }

        public void Clear()
        {
            // Unlike the threshold clearing, this leaves the last clearing time and Enabled
            // unchanged.
            _cache.Clear();
        }
    }
}
