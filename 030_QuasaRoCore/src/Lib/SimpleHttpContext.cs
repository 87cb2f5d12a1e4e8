/*
 * In-memory IHttpContext for calls outside ASP.NET, keeping typed values in a concurrent
 * dictionary keyed by "iv." plus the type's simple name.
 */
using System.Collections.Concurrent;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Lib
{
    internal class SimpleHttpContext : IHttpContext
    {
        public T Get<T>() where T : class
        {
            string key = GetName<T>();
            object ret;
            if (_dictionary.TryGetValue(key, out ret))
                return (T) ret;

            return null;
        }

        public void Set<T>(T val) where T : class
        {
            string key = GetName<T>();
            // AddOrUpdate replaces any earlier value for the type, also under concurrent callers.
            _dictionary.AddOrUpdate(key, val, (s, o) => val);
        }

        private static string GetName<T>()
        {
            return "iv." + typeof(T).Name;
        }

        private readonly ConcurrentDictionary<string, object> _dictionary = new ConcurrentDictionary<string, object>();
    }
}
