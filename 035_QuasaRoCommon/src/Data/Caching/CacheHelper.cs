/*
 * Scopes every key of a shared IObjectCache under one prefix and forwards each call to that cache.
 * The prefix comes from a type's full name plus an optional suffix, or from a Guid, and GetKey
 * joins it to the caller's name with a colon. Helpers with different prefixes can therefore share
 * one cache without their keys meeting. Fixed expiration values are wrapped in lambdas that ignore
 * the created value. The extension methods fill in default expirations or compute an absolute
 * deadline from the current local time.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace QuasaRo.Common.Data.Caching
{
    public class CacheHelper : ICacheHelper
    {
        private readonly string _prefix;

        private readonly IObjectCache _objectCache;

        /// <summary>
        /// True when the wrapped cache implements IOutOfProcessObjectCache, so callers can tell the
        /// two kinds of cache apart without reaching the cache itself.
        /// </summary>
        public bool IsOutOfProcess
        {
            get { return _objectCache is IOutOfProcessObjectCache; }
        }

        public CacheHelper(IObjectCache objectCache, Type type, [CanBeNull] string prefix = null)
        {
            if (objectCache == null)
            {
                throw new ArgumentNullException(nameof(objectCache));
            }

            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            // The suffix is appended with no separator. For example, type A.B with prefix "x"
            // gives "A.Bx", so keys become "A.Bx:name". A null or whitespace prefix leaves just
            // the full name.
            _prefix = type.FullName;
            if (!string.IsNullOrWhiteSpace(prefix))
            {
                _prefix += prefix;
            }
            _objectCache = objectCache;
        }

        public CacheHelper(IObjectCache objectCache, Guid prefix)
        {
            if (objectCache == null)
            {
                throw new ArgumentNullException(nameof(objectCache));
            }

            // The Guid's string form is the whole prefix, so keys take the form "{guid}:name".
            _prefix = prefix.ToString();
            _objectCache = objectCache;
        }

        public object Get(string name)
        {
            string key = GetKey(name);
            return _objectCache.Get(key);
        }

        public bool TryGet(string name, out object value)
        {
            string key = GetKey(name);
            return _objectCache.TryGet(key, out value);
        }

        /// <summary>
        /// Every get, create, update and removal goes through this, so an override changes the key
        /// layout for all of them at once.
        /// </summary>
        protected virtual string GetKey(string name)
        {
            return $"{_prefix}:{name}";
        }

        public void Remove(string name)
        {
            _objectCache.Remove(GetKey(name));
        }

        /// <summary>
        /// The value is scoped first, so only this helper's entries whose name starts with value
        /// are removed.
        /// </summary>
        public void RemoveStartsWith(string value)
        {
            _objectCache.RemoveStartsWith(GetKey(value));
        }

        public void Clear()
        {
            // GetKey of an empty name is the prefix plus colon, such as "A.Bx:", so this removes
            // every entry of this helper. The colon keeps a helper prefixed "A.B" from matching
            // "A.Bx" keys, and the reverse.
            _objectCache.RemoveStartsWith(GetKey(string.Empty));
        }

        public T GetOrCreate<T>(string name, TimeSpan slidingExpiration, DateTime absoluteExpiration, Func<T> createAction)
        {
            // The fixed values are wrapped in lambdas that ignore the created value, to fit the
            // per-value delegate form the cache takes.
            return _objectCache.GetOrCreate(GetKey(name), v => slidingExpiration, v => absoluteExpiration, createAction);
        }

        public bool TryGetOrCreate<T>(string name, TimeSpan slidingExpiration, DateTime absoluteExpiration, Func<T> createAction, out T value)
        {
            return _objectCache.TryGetOrCreate(GetKey(name), v => slidingExpiration, v => absoluteExpiration, createAction, out value);
        }

        public T GetOrCreate<T>(string name, Func<T, TimeSpan> slidingExpirationFunc, Func<T, DateTime> absoluteExpirationFunc, Func<T> createAction)
        {
            return _objectCache.GetOrCreate(GetKey(name), slidingExpirationFunc, absoluteExpirationFunc, createAction);
        }

        public async Task<T> GetOrCreateAsync<T>(string name, Func<T, TimeSpan> slidingExpirationFunc, Func<T, DateTime> absoluteExpirationFunc, Func<Task<T>> createAction)
        {
            return await _objectCache.GetOrCreateAsync(GetKey(name), slidingExpirationFunc, absoluteExpirationFunc, createAction).ConfigureAwait(false);
        }

        public void AddOrUpdate<T>(string name, TimeSpan slidingExpiration, DateTime absoluteExpiration, T value)
        {
            // Replace is called whether or not the key already holds a value.
            _objectCache.Replace(GetKey(name), slidingExpiration, absoluteExpiration, value);
        }

        public void AddOrUpdate<T>(string name, T value)
        {
            AddOrUpdate(name, NoSlidingExpiration, NoAbsoluteExpiration, value);
        }

        /// <summary>
        /// These markers are passed by the overloads that take no expiry; how they are read is up
        /// to the IObjectCache.
        /// </summary>
        public static DateTime NoAbsoluteExpiration = DateTime.MaxValue;

        public static TimeSpan NoSlidingExpiration = TimeSpan.Zero;
    }

    public static class CacheHelperExtensionMethods
    {
        public static T GetOrCreateSlidingCache<T>([NotNull] this CacheHelper helper, [NotNull] string name, TimeSpan slidingExpiration, [NotNull] Func<T> createAction)
        {
            // Only a sliding window is given; the absolute-expiry func is passed as null.
            return helper.GetOrCreate(name, v => slidingExpiration, null, createAction);
        }

        public static T GetOrCreateAbsoluteCache<T>([NotNull] this CacheHelper helper, [NotNull] string name, TimeSpan absoluteExpiration, [NotNull] Func<T> createAction)
        {
            // The deadline is computed from local time each time the cache calls the func: an
            // expiry of 10 minutes gives now plus 10 minutes. The sliding func is passed as null.
            return helper.GetOrCreate(name, null, v => DateTime.Now.Add(absoluteExpiration), createAction);
        }

        public static async Task<T> GetOrCreateAbsoluteCacheAsync<T>([NotNull] this CacheHelper helper, [NotNull] string name, TimeSpan absoluteExpiration, [NotNull] Func<Task<T>> createAction)
        {
            return await helper.GetOrCreateAsync(name, null, v => DateTime.Now.Add(absoluteExpiration), createAction).ConfigureAwait(false);
        }

        public static T GetOrCreate<T>(this CacheHelper helper, string name, Func<T> createAction)
        {
            return helper.GetOrCreate(name, CacheHelper.NoSlidingExpiration, CacheHelper.NoAbsoluteExpiration, createAction);
        }

        public static bool TryGetOrCreate<T>(this CacheHelper helper, string name, Func<T> createAction, out T value)
        {
            return helper.TryGetOrCreate(name, CacheHelper.NoSlidingExpiration, CacheHelper.NoAbsoluteExpiration, createAction, out value);
        }

        public static bool TryGet<T>(this CacheHelper helper, string name, out T value)
        {
            bool result = helper.TryGet(name, out object intermediateValue);
            // The cast throws if the cached object is not a T; a miss gives the default of T (the
            // in-process caches report a miss as true with a null value).
            value = intermediateValue == null ? default(T) : (T)intermediateValue;
            return result;
        }
    }
}
