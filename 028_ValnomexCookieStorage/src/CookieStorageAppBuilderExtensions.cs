/*
 * Adds CookieStorageMiddleware<T> to the OWIN pipeline at the point where this is called.
 */
using Owin;

namespace Valnomex.CookieStorage
{
    public static class CookieStorageAppBuilderExtensions
    {
        public static void UseCookieStorage<T>(this IAppBuilder app)
            where T : class, ICookieStorageItem, new()
        {
            app.Use(typeof(CookieStorageMiddleware<T>));
        }
    }
}
