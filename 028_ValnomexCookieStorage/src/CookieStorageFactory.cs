/*
 * Holds the dictionary that CookieStorage<T> uses for its items, and the JSON settings shared by
 * cookie serialization. Unless a dictionary is assigned, ItemCache falls back to the current
 * ASP.NET request's Items.
 */
using System.Collections;
using Newtonsoft.Json;
using System.Web;

namespace Valnomex.CookieStorage
{
    public static class CookieStorageFactory
    {
        private static IDictionary _itemCache;

        public static IDictionary ItemCache
        {
            get
            {
                // An assigned dictionary overrides HttpContext and is shared by all callers; with
                // neither an assigned dictionary nor a current HttpContext, the getter returns
                // null.
                if (_itemCache == null)
                {
                    if (HttpContext.Current == null)
                        return null;

                    return HttpContext.Current.Items;
                }

                return _itemCache;
            }

            set { _itemCache = value; }
        }

        /// <summary>
        /// Null and default-valued members are omitted, which shortens the cookie; on read, those
        /// members keep whatever the T constructor gives them.
        /// </summary>
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
                                         {
                                             NullValueHandling = NullValueHandling.Ignore,
                                             DefaultValueHandling = DefaultValueHandling.Ignore,
                                             TypeNameHandling = TypeNameHandling.None,
                                             TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
                                         };
    }
}
