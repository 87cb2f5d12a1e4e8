/*
 * Gives static access to the OWIN and HTTP contexts of the current call and stores typed values
 * and the API version in them. Each accessor tries an explicitly set instance first, then the
 * running ASP.NET request, then a Context<T> pushed for calls outside the web pipeline.
 */
using System.Web;
using Microsoft.Owin;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Lib
{
    public static class OwinContextObject
    {
        /// <summary>
        /// Static, so a value set here overrides the lookup for every thread and request in the
        /// process.
        /// </summary>
        private static IOwinContext _context;
        private static IHttpContext _httpContext;

        public static IOwinContext OwinContext
		{
			// With no override and no ASP.NET request, CurrentInstance throws ArgumentException
			// when no SimpleOwinContext context is pushed.
			get { return _context ?? System.Web.HttpContext.Current?.GetOwinContext() ?? Context<SimpleOwinContext>.CurrentInstance; }
			set { _context = value; }
        }

        public static IHttpContext HttpContext
        {
            get
            {
                if (_httpContext != null)
                    return _httpContext;

                if (System.Web.HttpContext.Current?.Request != null)
                    return new HttpContextWrapper(System.Web.HttpContext.Current);

                return Context<SimpleHttpContext>.CurrentContext?.Instance;
            }
            set { _httpContext = value; }
        }

        private static QuasaRoContext QuasaRoContext
        {
            // A fresh QuasaRoContext returned when none is stored is not saved, which is why the
            // ApiVersion setter writes it back; with no HttpContext the set is dropped.
            get { return HttpContext?.Get<QuasaRoContext>() ?? new QuasaRoContext(); }
            set { HttpContext?.Set<QuasaRoContext>(value); }
        }

        public static ApiVersion ApiVersion
        {
            get { return QuasaRoContext.ApiVersion; }
            set
            {
                QuasaRoContext quasaRoContext = QuasaRoContext;
                quasaRoContext.ApiVersion = value;
                QuasaRoContext = quasaRoContext;
            }
        }

        public static void Set<T>(T item)
        {
            OwinContext.Set(GetName<T>(), item);
        }

        public static T Get<T>()
        {
            return OwinContext.Get<T>(GetName<T>());
        }

        public static void Update<T>(System.Action<T> updateAction)
        {
            string name = GetName<T>();
            var value = OwinContext.Get<T>(name);
            updateAction.Invoke(value);
            OwinContext.Set(name, value);
        }

        private static string GetName<T>()
        {
            return "iv." + typeof(T).Name;
        }
    }
}
