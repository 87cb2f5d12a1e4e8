using System;

namespace QuasaRo.Common.Data.Caching
{
    /// <summary>
    /// Defines a method for accessing the cache. It is possible to choose between in process or out of process
    /// </summary>
    public interface ICacheHelper
    {
        /// <param name="name">Name of the entry, can't be empty</param>
        /// <returns>The object cached for the specified key. If not present, null is returned.</returns>
        /// <exception cref="InvalidOperationException">Thrown when a cache was not created by the service provider</exception>
        object Get(string name);

        /// <summary>
        /// Same lookup as Get, but returns false instead of handing back null.
        /// </summary>
        bool TryGet(string name, out object value);

        /// <summary>
        /// Remove the object from cache
        /// </summary>
        /// <param name="name">Name of the entry, can't be empty</param>
        /// <exception cref="InvalidOperationException">Thrown when a cache was not created by the service provider</exception>
        void Remove(string name);

        /// <summary>
        /// Remove all cache keys that begin with the given value
        /// </summary>
        /// <param name="value">Beginning of the cache entry keys</param>
        void RemoveStartsWith(string value);

        /// <summary>
        /// Removes every entry from the cache.
        /// </summary>
        void Clear();

        /// <summary>
        /// Get the value with the given key from the cache
        /// If it does not exist, apply the <see cref="createAction"/> to fetch the value when needed and create a cache item.
        /// </summary>
        /// <param name="name">The key name for this cache item</param>
        /// <param name="slidingExpiration">How long after the last use before an item is removed from the cache. Can't be 0 or negative.</param>
        /// <param name="absoluteExpiration">When cache item is removed from the cache. The item will be removed when either slidingExpiration or absoluteExpiration is met</param>
        /// <param name="createAction">Method to fetch the value to be cached when it does not exist in the cache</param>
        /// <typeparam name="T">The type of object that is cached</typeparam>
        /// <returns>The object cached for the specified key. If not present, a new object is created, cached and returned.</returns>
        T GetOrCreate<T>(string name, TimeSpan slidingExpiration, DateTime absoluteExpiration, Func<T> createAction);

        /// <summary>
        /// Get the value with the given key from the cache
        /// If it does not exist, apply the <see cref="createAction"/> to fetch the value when needed and create a cache item.
        /// </summary>
        /// <param name="name">The key name for this cache item</param>
        /// <param name="slidingExpiration">How long after the last use before an item is removed from the cache. Can't be 0 or negative.</param>
        /// <param name="absoluteExpiration">When cache item is removed from the cache. The item will be removed when either
        /// slidingExpiration or absoluteExpiration is met</param>
        /// <param name="createAction">Method to fetch the value to be cached when it does not exist in the cache</param>
        /// <param name="value">When the function returns, contains the object cached for the specified key, if key was found. Otherwise, the type's default value.</param>
        /// <typeparam name="T">The type of object that is cached</typeparam>
        /// <returns>True if the key was found; otherwise, false</returns>
        bool TryGetOrCreate<T>(string name, TimeSpan slidingExpiration, DateTime absoluteExpiration, Func<T> createAction, out T value);

        /// <param name="name">Name of the entry, can't be empty</param>
        /// <param name="slidingExpirationFunc">Function to determine sliding expire time. (item) => item == null ? TimeSpan(0) : new TimeSpan(item.Something * 120);</param>
        /// <param name="absoluteExpirationFunc">Function to determine absolute expire time. (item) => DateTime.UtcNow.AddHours(item.SomethingElse);</param>
        /// <param name="createAction">Method to fetch the value to be cached when it does not exist in the cache</param>
        /// <typeparam name="T">The type of object that is cached</typeparam>
        /// <returns>The object cached for the specified key. If not present, a new object is created, cached and returned.</returns>
        T GetOrCreate<T>(string name,
            Func<T, TimeSpan> slidingExpirationFunc,
            Func<T, DateTime> absoluteExpirationFunc,
            Func<T> createAction);

        /// <summary>
        /// Add or update the Object to cache with the provided parameters
        /// </summary>
        /// <param name="name">Name of the entry, can't be empty</param>
        /// <param name="slidingExpiration">How long after the last use before an item is removed from the cache. Can't be 0 or negative.</param>
        /// <param name="absoluteExpiration">When cache item is removed from the cache. The item will be removed when either
        /// slidingExpiration or absoluteExpiration is met</param>
        /// <param name="value">The value to add or update</param>
        /// <exception cref="InvalidOperationException">Thrown when a cache was not created by the service provider</exception>
        void AddOrUpdate<T>(string name, TimeSpan slidingExpiration, DateTime absoluteExpiration, T value);

        /// <summary>
        /// Add or update the Object to cache with the provided parameters
        /// </summary>
        /// <param name="name">Name of the entry, can't be empty</param>
        /// <param name="value">The value to add or update</param>
        /// <exception cref="InvalidOperationException">Thrown when a cache was not created by the service provider</exception>
        void AddOrUpdate<T>(string name, T value);
    }
}
