// Stand-in for the Owin / Microsoft.Owin (Katana) packages, which no registry serves:
// query/form/header collections, request and response cookies, CookieOptions and SameSiteMode.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Microsoft.Owin
{
    public interface IReadableStringCollection : IEnumerable<KeyValuePair<string, string[]>>
    {
        /// <summary>The values of the key joined by commas, or null when the key is missing.</summary>
        string this[string key] { get; }

        string Get(string key);

        IList<string> GetValues(string key);
    }

    public class ReadableStringCollection : IReadableStringCollection
    {
        public ReadableStringCollection(IDictionary<string, string[]> store)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));
            Store = store;
        }

        private IDictionary<string, string[]> Store { get; set; }

        public string this[string key] { get { return Get(key); } }

        public string Get(string key)
        {
            string[] values;
            return Store.TryGetValue(key, out values) && values != null ? string.Join(",", values) : null;
        }

        public IList<string> GetValues(string key)
        {
            string[] values;
            Store.TryGetValue(key, out values);
            return values;
        }

        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator()
        {
            return Store.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>Parses "a=1&amp;b=2" (form or query encoding) into a case-insensitive store.</summary>
        internal static IDictionary<string, string[]> Parse(string text)
        {
            var lists = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(text))
            {
                foreach (string pair in text.Split(new[] { '&', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int equals = pair.IndexOf('=');
                    string name = Decode(equals < 0 ? pair : pair.Substring(0, equals));
                    string value = equals < 0 ? string.Empty : Decode(pair.Substring(equals + 1));
                    List<string> list;
                    if (!lists.TryGetValue(name, out list))
                    {
                        lists[name] = list = new List<string>();
                    }
                    list.Add(value);
                }
            }
            return lists.ToDictionary(l => l.Key, l => l.Value.ToArray(), StringComparer.OrdinalIgnoreCase);
        }

        private static string Decode(string s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }
    }

    public interface IFormCollection : IReadableStringCollection
    {
    }

    public class FormCollection : ReadableStringCollection, IFormCollection
    {
        public FormCollection(IDictionary<string, string[]> store) : base(store)
        {
        }
    }

    public interface IHeaderDictionary : IReadableStringCollection, IDictionary<string, string[]>
    {
        new string this[string key] { get; set; }

        IList<string> GetCommaSeparatedValues(string key);
        void Append(string key, string value);
        void AppendValues(string key, params string[] values);
        void AppendCommaSeparatedValues(string key, params string[] values);
        void Set(string key, string value);
        void SetValues(string key, params string[] values);
        void SetCommaSeparatedValues(string key, params string[] values);
    }

    public class HeaderDictionary : IHeaderDictionary
    {
        public HeaderDictionary(IDictionary<string, string[]> store)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));
            Store = store;
        }

        private IDictionary<string, string[]> Store { get; set; }

        public string this[string key]
        {
            get { return Get(key); }
            set { Set(key, value); }
        }

        string[] IDictionary<string, string[]>.this[string key]
        {
            get { return Store[key]; }
            set { Store[key] = value; }
        }

        public ICollection<string> Keys { get { return Store.Keys; } }
        public ICollection<string[]> Values { get { return Store.Values; } }
        public int Count { get { return Store.Count; } }
        public bool IsReadOnly { get { return Store.IsReadOnly; } }

        public string Get(string key)
        {
            string[] values;
            return Store.TryGetValue(key, out values) && values != null ? string.Join(",", values) : null;
        }

        public IList<string> GetValues(string key)
        {
            string[] values;
            Store.TryGetValue(key, out values);
            return values;
        }

        public IList<string> GetCommaSeparatedValues(string key)
        {
            IList<string> values = GetValues(key);
            return values == null
                ? null
                : values.SelectMany(v => v.Split(',')).Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
        }

        public void Append(string key, string value)
        {
            AppendValues(key, value);
        }

        public void AppendValues(string key, params string[] values)
        {
            string[] existing;
            Store[key] = Store.TryGetValue(key, out existing) && existing != null ? existing.Concat(values).ToArray() : values;
        }

        public void AppendCommaSeparatedValues(string key, params string[] values)
        {
            AppendValues(key, values);
        }

        public void Set(string key, string value)
        {
            if (value == null)
                Store.Remove(key);
            else
                Store[key] = new[] { value };
        }

        public void SetValues(string key, params string[] values)
        {
            if (values == null || values.Length == 0)
                Store.Remove(key);
            else
                Store[key] = values;
        }

        public void SetCommaSeparatedValues(string key, params string[] values)
        {
            Set(key, values == null ? null : string.Join(",", values));
        }

        public void Add(string key, string[] value) { Store.Add(key, value); }
        public bool ContainsKey(string key) { return Store.ContainsKey(key); }
        public bool Remove(string key) { return Store.Remove(key); }
        public bool TryGetValue(string key, out string[] value) { return Store.TryGetValue(key, out value); }
        public void Add(KeyValuePair<string, string[]> item) { Store.Add(item); }
        public void Clear() { Store.Clear(); }
        public bool Contains(KeyValuePair<string, string[]> item) { return Store.Contains(item); }
        public void CopyTo(KeyValuePair<string, string[]>[] array, int arrayIndex) { Store.CopyTo(array, arrayIndex); }
        public bool Remove(KeyValuePair<string, string[]> item) { return Store.Remove(item); }
        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator() { return Store.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public enum SameSiteMode
    {
        None = 0,
        Lax = 1,
        Strict = 2
    }

    public class CookieOptions
    {
        public CookieOptions()
        {
            Path = "/";
        }

        public string Domain { get; set; }
        public string Path { get; set; }
        public DateTime? Expires { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
        public SameSiteMode? SameSite { get; set; }
    }

    /// <summary>The cookies of the request's Cookie header; names and values are URL-decoded.</summary>
    public class RequestCookieCollection : IEnumerable<KeyValuePair<string, string>>
    {
        public RequestCookieCollection(IDictionary<string, string> store)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));
            Store = store;
        }

        private IDictionary<string, string> Store { get; set; }

        public string this[string key]
        {
            get
            {
                string value;
                return Store.TryGetValue(key, out value) ? value : null;
            }
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return Store.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal static IDictionary<string, string> Parse(IEnumerable<string> cookieHeaders)
        {
            var cookies = new Dictionary<string, string>(StringComparer.Ordinal);
            if (cookieHeaders == null) return cookies;
            foreach (string header in cookieHeaders)
            {
                foreach (string part in header.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int equals = part.IndexOf('=');
                    if (equals <= 0) continue;
                    string name = Uri.UnescapeDataString(part.Substring(0, equals).Trim());
                    string value = Uri.UnescapeDataString(part.Substring(equals + 1).Trim());
                    // The first cookie of a name wins (the most specific path is sent first).
                    if (!cookies.ContainsKey(name))
                    {
                        cookies[name] = value;
                    }
                }
            }
            return cookies;
        }
    }

    /// <summary>Writes Set-Cookie headers into the response headers.</summary>
    public class ResponseCookieCollection
    {
        public ResponseCookieCollection(IHeaderDictionary headers)
        {
            if (headers == null) throw new ArgumentNullException(nameof(headers));
            Headers = headers;
        }

        private IHeaderDictionary Headers { get; set; }

        public void Append(string key, string value)
        {
            Headers.AppendValues("Set-Cookie", Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value ?? string.Empty) + "; path=/");
        }

        public void Append(string key, string value, CookieOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            var sb = new StringBuilder();
            sb.Append(Uri.EscapeDataString(key)).Append('=').Append(Uri.EscapeDataString(value ?? string.Empty));
            if (!string.IsNullOrEmpty(options.Domain)) sb.Append("; domain=").Append(options.Domain);
            if (!string.IsNullOrEmpty(options.Path)) sb.Append("; path=").Append(options.Path);
            if (options.Expires.HasValue)
                sb.Append("; expires=").Append(options.Expires.Value.ToString("ddd, dd-MMM-yyyy HH:mm:ss ", CultureInfo.InvariantCulture)).Append("GMT");
            if (options.Secure) sb.Append("; secure");
            if (options.HttpOnly) sb.Append("; HttpOnly");
            if (options.SameSite.HasValue) sb.Append("; SameSite=").Append(options.SameSite.Value);
            Headers.AppendValues("Set-Cookie", sb.ToString());
        }

        public void Delete(string key)
        {
            Delete(key, new CookieOptions());
        }

        /// <summary>Drops any Set-Cookie of this name already added and appends an expired one.</summary>
        public void Delete(string key, CookieOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            string prefix = Uri.EscapeDataString(key) + "=";
            IList<string> existing = Headers.GetValues("Set-Cookie");
            if (existing != null)
            {
                Headers.SetValues("Set-Cookie", existing.Where(c => !c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray());
            }
            Append(key, string.Empty, new CookieOptions
            {
                Path = options.Path,
                Domain = options.Domain,
                Expires = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                Secure = options.Secure,
                HttpOnly = options.HttpOnly,
                SameSite = options.SameSite
            });
        }
    }
}
