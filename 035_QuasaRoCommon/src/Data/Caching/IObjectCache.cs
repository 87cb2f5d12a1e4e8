/*
 * Declares a named-entry object cache: reading, removal by exact name or by key prefix,
 * replacement with sliding and absolute expiry, and get-or-create in plain, async and try forms.
 */
using System;
using System.Threading.Tasks;

namespace QuasaRo.Common.Data.Caching
{
    public interface IObjectCache
    {
        void Remove(string name);

        void Replace<T>(string name, TimeSpan slidingExpiration, DateTime absoluteExpiration, T value);

        void RemoveStartsWith(string value);

        /// <summary>
        /// Expiration is not passed as a fixed value but computed by functions that take the cached
        /// value of type T.
        /// </summary>
        T GetOrCreate<T>(
            string name,
            Func<T, TimeSpan> slidingExpirationFunc,
            Func<T, DateTime> absoluteExpirationFunc,
            Func<T> createAction);

        /// <summary>
        /// The factory returns Task&lt;T&gt;, so creation can be asynchronous, while the expiration
        /// functions still take a plain T.
        /// </summary>
        Task<T> GetOrCreateAsync<T>(
            string name,
            Func<T, TimeSpan> slidingExpirationFunc,
            Func<T, DateTime> absoluteExpirationFunc,
            Func<Task<T>> createAction);

        bool TryGetOrCreate<T>(
            string name,
            Func<T, TimeSpan> slidingExpirationFunc,
            Func<T, DateTime> absoluteExpirationFunc,
            Func<T> createAction,
            out T value);
        object Get(string name);
        bool TryGet(string name, out object value);
    }
}
