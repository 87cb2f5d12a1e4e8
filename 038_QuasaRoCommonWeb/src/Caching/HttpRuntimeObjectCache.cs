/*
 * Stores objects in the process-wide ASP.NET HttpRuntime.Cache and builds each missing entry under
 * a per-key lock. GetOrCreate and GetOrCreateAsync first read the cache without any lock. On a
 * miss they take a SemaphoreSlim for that name, read again, and call the factory only if the entry
 * is still absent. Replace puts values in and is also used to renew sliding expiration on hits.
 * The semaphores sit in a static dictionary shared by all instances, and an entry is dropped after
 * use when it still holds the same semaphore.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Caching;
using QuasaRo.Common.Data.Caching;

namespace QuasaRo.Common.Web.Caching
{
    /// <summary>
    /// IObjectCache implemnetation which stores objects in <see cref="System.Web.HttpRuntime.Cache"/>.
    /// </summary>
    public class HttpRuntimeObjectCache : IInProcessObjectCache
    {
        /// <summary>
        /// Keyed by cache name, so calls for different names never wait on each other, and calls
        /// for the same name wait even across different instances.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new ConcurrentDictionary<string, SemaphoreSlim>();
        /// <summary>
        /// GetOrAdd may run the factory more than once under contention, but every caller gets back
        /// the one semaphore that was stored.
        /// </summary>
        private static SemaphoreSlim GetLock(string key) => Locks.GetOrAdd(key,  k => new SemaphoreSlim(1));

        private static void TryToRemoveLock(string key, SemaphoreSlim sem)
        {
            // Removes the entry only while it still maps to this exact semaphore, so a newer
            // semaphore stored under the same key is left in place.
            if (Locks.TryGetValue(key, out SemaphoreSlim semaphoreSlim) && semaphoreSlim == sem)
            {
                Locks.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Shared instance that ClearAll works on.
        /// </summary>
        public static readonly HttpRuntimeObjectCache Default = new HttpRuntimeObjectCache();

        public void Remove(string name)
        {
            HttpRuntime.Cache.Remove(name);
        }

        public void Replace<T>(string name, TimeSpan slidingExpiration, DateTime absoluteExpiration, T value)
        {
            // Turns CacheHelper's "no expiration" sentinels into the constants HttpRuntime.Cache
            // expects before inserting.
            if (slidingExpiration == CacheHelper.NoSlidingExpiration)
            {
                slidingExpiration = Cache.NoSlidingExpiration;
            }

            if (absoluteExpiration == CacheHelper.NoAbsoluteExpiration)
            {
                absoluteExpiration = Cache.NoAbsoluteExpiration;
            }

            // Insert overwrites any existing entry with this name, with Normal priority, no
            // dependency and no removal callback.
            HttpRuntime.Cache.Insert(name, value, null, absoluteExpiration, slidingExpiration, CacheItemPriority.Normal, null);
        }

        public void RemoveStartsWith(string value)
        {
            // Keys are copied into a list first, so Remove runs only after the cache enumeration
            // has finished. StartsWith here is culture-sensitive.
            foreach (string key in HttpRuntime.Cache
                .Cast<DictionaryEntry>()
                .Select(e => e.Key)
                .Cast<string>()
                .Where(s => s.StartsWith(value)).ToList())
            {
                Remove(key);
            }
        }

        /// <summary>
        /// Always returns true, because the value comes from GetOrCreate, which either finds or
        /// creates it.
        /// </summary>
        public bool TryGetOrCreate<T>(string name, Func<T, TimeSpan> slidingExpirationFunc, Func<T, DateTime> absoluteExpirationFunc, Func<T> createAction, out T value)
        {
            value = GetOrCreate(name, slidingExpirationFunc, absoluteExpirationFunc, createAction);
            return true;
        }

        #region Multi thread safe

        /// <summary>
        /// Example: two callers miss "x" at the same time. The first takes the semaphore, awaits
        /// createAction and inserts the value. The second waits, then finds the value on its second
        /// read and records a hit without creating it again.
        /// </summary>
        public async Task<T> GetOrCreateAsync<T>(string name, Func<T, TimeSpan> slidingExpirationFunc, Func<T, DateTime> absoluteExpirationFunc, Func<Task<T>> createAction)
        {
            using CacheStatCounter.ICacheStatRecord record = CacheStatCounter.Instance.Record(GetType(), name);
            // HttpRuntime.Cache.Get returns null on a miss, so a stored value cannot be told apart
            // from an absent one when it is null.
            object result = HttpRuntime.Cache.Get(name);
            T value;
            if (result != null)
            {
                // Throws InvalidCastException if another caller stored a different type under the
                // same name.
                value = (T)result;
                record.IsHit = true;

                TimeSpan slidingExpiration = CacheHelper.NoSlidingExpiration;
                if (slidingExpirationFunc != null)
                {
                    slidingExpiration = slidingExpirationFunc(value);
                }

                // On a hit, the value is inserted again with only the sliding expiration, which
                // restarts its timer.
                if (slidingExpiration != CacheHelper.NoSlidingExpiration)
                {
                    // update sliding expire
                    Replace(name, slidingExpiration, CacheHelper.NoAbsoluteExpiration, value);
                }
                return value;
            }

            SemaphoreSlim nameLock = GetLock(name);
            // Waits asynchronously, so no thread is blocked while another caller builds the value.
            await nameLock.WaitAsync().ConfigureAwait(false);

            try
            {
                // Reads again under the lock, because another caller may have filled the entry
                // while this one was waiting.
                result = HttpRuntime.Cache.Get(name);
                if (result != null)
                {
                    value = (T)result;
                    record.IsHit = true;

                    TimeSpan slidingExpiration = CacheHelper.NoSlidingExpiration;
                    if (slidingExpirationFunc != null)
                    {
                        slidingExpiration = slidingExpirationFunc(value);
                    }

                    if (slidingExpiration != CacheHelper.NoSlidingExpiration)
                    {
                        // update sliding expire
                        Replace(name, slidingExpiration, CacheHelper.NoAbsoluteExpiration, value);
                    }
                }
                else
                {
                    // The factory runs while the semaphore is held, so other callers for this name
                    // wait until it finishes or throws.
                    value = await createAction().ConfigureAwait(false);

                    // A null result is returned but not cached, so the next call runs the factory
                    // again.
                    if (value != null)
                    {
                        TimeSpan slidingExpiration = CacheHelper.NoSlidingExpiration;
                        if (slidingExpirationFunc != null)
                        {
                            slidingExpiration = slidingExpirationFunc(value);
                        }

                        DateTime absoluteExpiration = CacheHelper.NoAbsoluteExpiration;
                        if (absoluteExpirationFunc != null)
                        {
                            absoluteExpiration = absoluteExpirationFunc(value);
                        }

                        Replace(name, slidingExpiration, absoluteExpiration, value);
                    }
                }
            } finally
            {
                // Released in finally, so an exception from the factory or an expiration function
                // still frees waiting callers.
                nameLock.Release();
            }

            // Runs after the release, so the dictionary does not keep growing with one semaphore
            // per name ever requested.
            TryToRemoveLock(name, nameLock);

            return value;
        }

        /// <summary>
        /// Blocking counterpart of GetOrCreateAsync, with the same double read and per-name lock.
        /// </summary>
        public T GetOrCreate<T>(string name, Func<T, TimeSpan> slidingExpirationFunc, Func<T, DateTime> absoluteExpirationFunc, Func<T> createAction)
        {
            using CacheStatCounter.ICacheStatRecord record = CacheStatCounter.Instance.Record(GetType(), name);
            object result = HttpRuntime.Cache.Get(name);
            T value;
            if (result != null)
            {
                value = (T)result;
                record.IsHit = true;

                TimeSpan slidingExpiration = CacheHelper.NoSlidingExpiration;
                if (slidingExpirationFunc != null)
                {
                    slidingExpiration = slidingExpirationFunc(value);
                }

                if (slidingExpiration != CacheHelper.NoSlidingExpiration)
                {
                    // update sliding expire
                    Replace(name, slidingExpiration, CacheHelper.NoAbsoluteExpiration, value);
                }
                return value;
            }

            SemaphoreSlim nameLock = GetLock(name);
            // Blocks the calling thread until the semaphore for this name is free.
            nameLock.Wait();

            try
            {
                result = HttpRuntime.Cache.Get(name);
                if (result != null)
                {
                    value = (T)result;
                    record.IsHit = true;

                    TimeSpan slidingExpiration = CacheHelper.NoSlidingExpiration;
                    if (slidingExpirationFunc != null)
                    {
                        slidingExpiration = slidingExpirationFunc(value);
                    }

                    if (slidingExpiration != CacheHelper.NoSlidingExpiration)
                    {
                        // update sliding expire
                        Replace(name, slidingExpiration, CacheHelper.NoAbsoluteExpiration, value);
                    }
                }
                else
                {
                    // Runs the synchronous factory while the lock is held. A null result is not
                    // cached.
                    value = createAction();

                    if (value != null)
                    {
                        TimeSpan slidingExpiration = CacheHelper.NoSlidingExpiration;
                        if (slidingExpirationFunc != null)
                        {
                            slidingExpiration = slidingExpirationFunc(value);
                        }

                        DateTime absoluteExpiration = CacheHelper.NoAbsoluteExpiration;
                        if (absoluteExpirationFunc != null)
                        {
                            absoluteExpiration = absoluteExpirationFunc(value);
                        }

                        Replace(name, slidingExpiration, absoluteExpiration, value);
                    }
                }
            } finally
            {
                nameLock.Release();
            }

            TryToRemoveLock(name, nameLock);

            return value;
        }

        #endregion

        /// <summary>
        /// Always returns true, even when Get returns null.
        /// </summary>
        public bool TryGet(string name, out object value)
        {
            value = Get(name);
            return true;
        }

        public object Get(string name)
        {
            using CacheStatCounter.ICacheStatRecord record = CacheStatCounter.Instance.Record(GetType(), name);
            object result = HttpRuntime.Cache.Get(name);
            // The lookup counts as a hit exactly when a non-null value was found.
            record.IsHit = result != null;
            return result;
        }

        public static void ClearAll()
        {
            // Every string starts with the empty string, so this removes every entry in
            // HttpRuntime.Cache, including entries added by other code.
            Default.RemoveStartsWith(string.Empty);
        }
    }
}
