/*
 * In-memory IOwinContext that backs only Get and Set with a dictionary; Request, Response,
 * Authentication and Environment are never assigned and stay null.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Owin;
using Microsoft.Owin.Security;

namespace QuasaRo.Core.Lib
{
    public class SimpleOwinContext : IOwinContext
    {
        public T Get<T>(string key)
        {
            // A missing key gives default(T); a stored value of another type throws
            // InvalidCastException.
            return _index.ContainsKey(key) ? (T) _index[key] : default(T);
        }

        public IOwinContext Set<T>(string key, T value)
        {
            // Removing first lets Set overwrite, since Dictionary.Add throws on an existing key.
            if (_index.ContainsKey(key))
            {
                _index.Remove(key);
            }

            _index.Add(key, value);

            return this;
        }

        public IOwinRequest Request { get; }
        public IOwinResponse Response { get; }
        public IAuthenticationManager Authentication { get; }
        public IDictionary<string, object> Environment { get; }
        public TextWriter TraceOutput { get; set; }

        private readonly Dictionary<string, object> _index = new Dictionary<string, object>();
    }
}
