namespace QuasaRo.Common.Web
{
    using System.Web;

    /// <summary>
    /// Provides the current request as an <see cref="HttpContextBase"/> object.
    /// </summary>
    public class HttpContextBaseFactory : IHttpContextBaseFactory
    {
        /// <summary>
        /// Creates a new <see cref="HttpContextBase"/> <see cref="HttpContextWrapper"/> class instance
        /// from the <see cref="HttpContext.Current"/> object.
        /// </summary>
        /// <returns>
        /// If the <see cref="HttpContext.Current"/> object is null, returns null.
        /// Otherwise, a <see cref="HttpContextWrapper"/> instance.
        /// </returns>
        public HttpContextBase Current => HttpContext.Current == null ? null : new HttpContextWrapper(HttpContext.Current);

        /// <summary>
        /// Singleton instance of the factory.
        /// </summary>
        public static HttpContextBaseFactory Instance = new HttpContextBaseFactory();

        /// <summary>
        /// Private so that Instance stays the only object; callers reach the current request
        /// through it and get null when no request is running.
        /// </summary>
        private HttpContextBaseFactory()
        {
        }
    }
}
