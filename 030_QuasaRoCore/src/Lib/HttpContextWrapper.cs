/*
 * Adapts the ASP.NET HttpContext to IHttpContext, keeping typed values in the request's Items
 * collection under keys built from the type's simple name.
 */
using System.Web;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Lib
{
    internal class HttpContextWrapper : IHttpContext
    {
        private readonly HttpContext _context;

        internal HttpContextWrapper(HttpContext context)
        {
            _context = context;
        }

        public T Get<T>() where T : class
        {
            string key = GetName<T>();
            // A missing key gives null; types with the same simple name share one entry.
            return _context.Items.Contains(key) ? (T) _context.Items[key] : null;
        }

        public void Set<T>(T val) where T : class
        {
            _context.Items[GetName<T>()] = val;
        }

        private static string GetName<T>()
        {
            return "iv." + typeof(T).Name;
        }
    }
}
