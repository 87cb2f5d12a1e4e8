/*
 * Marks an item class with the cookie name, the optional path and the optional query-update path
 * pattern that CookieStorage<T> reads in its static constructor.
 */
using System;

namespace Valnomex.CookieStorage
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CookieStorageAttribute : Attribute
    {
        public CookieStorageAttribute(string cookieName)
        {
            if (cookieName == null)
                throw new ArgumentNullException("cookieName");
            CookieName = cookieName;
        }

        public string CookieName { get; set; }
        public string Path { get; set; }
        public string UpdateFromQueryPathRegex { get; set; }
    }
}
