/*
 * Gives code anywhere in a request access to one cookie-backed item of type T. The static
 * constructor reads T's CookieStorageAttribute once for each T and derives two keys into
 * CookieStorageFactory.ItemCache, one for the item and one for its deleted flag. Current and
 * Deleted read and write that shared dictionary. So what the middleware stores there before the
 * rest of the pipeline runs is what application code sees, and what that code sets is what the
 * middleware writes back afterwards.
 */
using System;
using System.Reflection;
using QuasaRo.Common.Lib.Reflection;
using Microsoft.Owin;

namespace Valnomex.CookieStorage
{
    public static class CookieStorage<T> where T : class, ICookieStorageItem, new()
    {
        private static readonly CookieStorageAttribute Attribute;

        /// <summary>
        /// Throwing here makes the type initializer fail, so every later use of
        /// CookieStorage&lt;T&gt; for that T raises TypeInitializationException.
        /// </summary>
        static CookieStorage()
        {
            Attribute = ReflectionUtil.GetAttribute<CookieStorageAttribute>(typeof (T));
            if (Attribute == null)
                throw new Exception("Missing required CookieStorageAttribute on ICookieStorageItem");

            // Example: CookieName "prefs" gives the keys "CookieStorage_prefs" and
            // "CookieStorage_prefs_Deleted".
            ItemCacheKey = "CookieStorage_" + Attribute.CookieName;
            ItemDeletedKey = ItemCacheKey + "_Deleted";
        }

        private static readonly string ItemCacheKey;
        private static readonly string ItemDeletedKey;

        public static string CookieName
        {
            get { return Attribute.CookieName; }
        }

        private static PathString _cookiePath = PathString.Empty;

        public static PathString CookiePath
        {
            get
            {
                // PathString.Empty has no value, so the first read computes the path and caches
                // it: "account" becomes "/account", and a null or empty path becomes "/".
                if (!_cookiePath.HasValue)
                {
                    var path = Attribute.Path;
                    if (string.IsNullOrEmpty(path))
                    {
                        _cookiePath = new PathString("/");
                    }
                    else
                    {
                        if (!path.StartsWith("/"))
                            path = "/" + path;
                        _cookiePath = new PathString(path);
                    }
                }
                return _cookiePath;
            }
        }

        public static string UpdateFromQueryPathRegex
        {
            get { return Attribute.UpdateFromQueryPathRegex; }
        }

        public static T Current
        {
            get
            {
                // A missing entry, or an entry of another type, yields a fresh T that is stored,
                // so later reads in the same request share it.
                var cs = CookieStorageFactory.ItemCache[ItemCacheKey] as T;

                if (cs == null)
                {
                    cs = new T();
                    CookieStorageFactory.ItemCache[ItemCacheKey] = cs;
                }
                return cs;
            }
            set { CookieStorageFactory.ItemCache[ItemCacheKey] = value; }
        }

        public static bool Deleted
        {
            get
            {
                // No entry means not deleted; otherwise the entry is the boxed bool written by the
                // setter.
                var obj = CookieStorageFactory.ItemCache[ItemDeletedKey];
                if (obj == null)
                    return false;
                return ((bool) obj);
            }
            set { CookieStorageFactory.ItemCache[ItemDeletedKey] = value; }
        }
    }
}
