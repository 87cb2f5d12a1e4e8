/*
 * Round-trips a typed per-request object through one cookie. CookieStorage<T> reads the cookie
 * name and path from a CookieStorageAttribute on T, once for each closed type. It keeps the
 * current item and a deleted flag in a per-request dictionary, which is HttpContext.Items unless
 * CookieStorageFactory.ItemCache is assigned. The OWIN middleware added by UseCookieStorage loads
 * the cookie or creates a new T, applies the query string and publishes the item as Current before
 * calling the rest of the pipeline. Afterwards it deletes the cookie if Deleted is set, or
 * rewrites it if the item reports IsDirty. Cookie values are JSON, gzip-compressed when longer
 * than 300 characters, then Base64-encoded.
 */
using System.Collections;

namespace QuasaRo.UI.Mvc.Core
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using System.Web;
    using QuasaRo.Common.Lib;
    using QuasaRo.Common.Lib.Reflection;
    using Microsoft.Owin;
    using Newtonsoft.Json;

    using Owin;

    public static class CookieStorageAppBuilderExtensions
    {
        public static void UseCookieStorage<T>(this IAppBuilder app) where T : class, ICookieStorageItem, new()
        {
            app.Use(typeof(CookieStorageMiddleware<T>));
        }
    }

    /// <summary>
    /// Utility class to manage cookie storage
    /// </summary>
    public static class CookieStorage<T> where T : class, ICookieStorageItem, new()
    {
        /// <summary>
        /// Attribute and both cache keys are set once by the static constructor. _cookiePath is
        /// filled lazily by CookiePath.
        /// </summary>
        private static readonly CookieStorageAttribute Attribute;
        private static readonly string ItemCacheKey;
        private static readonly string ItemDeletedKey;
        private static PathString _cookiePath;
        public static string CookieName { get { return Attribute.CookieName; } }
        /// <summary>
        /// An empty or missing attribute path gives "/", and a path without a leading slash gets
        /// one, so "account" becomes "/account". The result is cached after the first read.
        /// </summary>
        public static PathString CookiePath
        {
            get
            {
                if (!_cookiePath.HasValue)
                {
                    var path = Attribute.Path;
                    if (string.IsNullOrEmpty(path))
                    {
                        _cookiePath = new PathString("/");
                    }
                    else
                    {
                        if (!path.StartsWith("/")) path = "/" + path;
                        _cookiePath = new PathString(path);
                    }
                }
                return _cookiePath;
            }
        }


        /// <summary>
        /// The getter creates and stores a new T when none is cached, so it does not return null.
        /// Both accessors need a current HttpContext or an assigned ItemCache, because ItemCache is
        /// null otherwise.
        /// </summary>
        public static T Current
        {
            get
            {
                var item = CookieStorageFactory.ItemCache[ItemCacheKey] as T;
                if (item == null)
                {
                    item = new T();
                    CookieStorageFactory.ItemCache[ItemCacheKey] = item;
                }

                return item;
            }

            set
            {
                CookieStorageFactory.ItemCache[ItemCacheKey] = value;
            }
        }


        /// <summary>
        /// A T without CookieStorageAttribute fails here, on first use of the closed type. Keys
        /// come from the cookie name, so two item types with the same cookie name share cache
        /// entries.
        /// </summary>
        static CookieStorage()
        {
            _cookiePath = PathString.Empty;
            Attribute = ReflectionUtil.GetAttribute<CookieStorageAttribute>(typeof(T));
            if (Attribute == null) throw new Exception(String.Format("Missing required CookieStorageAttribute on ICookieStorageItem"));
            ItemCacheKey = "CookieStorage_" + Attribute.CookieName;
            ItemDeletedKey = ItemCacheKey + "_Deleted";
        }

        /// <summary>
        /// Deleted reads as false until it is set during the request.
        /// </summary>
        public static bool Deleted
        {
            get
            {
                var value = CookieStorageFactory.ItemCache[ItemDeletedKey];
                if (value == null) return false;
                return (bool)value;
            }
            set
            {
                CookieStorageFactory.ItemCache[ItemDeletedKey] = value;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CookieStorageAttribute : Attribute
    {
        public string CookieName { get; set; }

        public string Path { get; set; }

        /// <summary>
        /// Only the cookie name is required; Path stays null unless it is set, which CookiePath
        /// treats as "/".
        /// </summary>
        public CookieStorageAttribute(string cookieName)
        {
            if (cookieName == null)
            {
                throw new ArgumentNullException("cookieName");
            }
            CookieName = cookieName;
        }
    }

    public static class CookieStorageFactory
    {
        private static IDictionary _itemCache = null;
        /// <summary>
        /// An assigned dictionary replaces HttpContext.Items for every caller in the process,
        /// because the field is static. With neither an assigned dictionary nor an HttpContext, the
        /// getter returns null.
        /// </summary>
        public static IDictionary ItemCache
        {
            get
            {
                if (_itemCache != null) return _itemCache;
                if (HttpContext.Current == null) return null;
                return HttpContext.Current.Items;
            }
            set { _itemCache = value; }
        }

        /// <summary>
        /// Null and default values are left out and no type names are written, which keeps the
        /// serialized cookie small.
        /// </summary>
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore, TypeNameHandling = TypeNameHandling.None, TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple };


    }

    public class CookieStorageMiddleware<T> : OwinMiddleware where T : class, ICookieStorageItem, new()
    {
        private static readonly QuasaRo.Common.Lib.Logging.ILog Log = QuasaRo.Common.Lib.Logging.LogManager.GetLogger(typeof(CookieStorageMiddleware<T>));

        public CookieStorageMiddleware(OwinMiddleware next)
            : base(next)
        {
        }

        /// <summary>
        /// The item must be published as Current before the next middleware runs so downstream code
        /// can read and change it. It is read back afterwards because downstream code may replace
        /// it through the setter.
        /// </summary>
        public override async Task Invoke(IOwinContext context)
        {
            if (!MatchesPath(context.Request.Path))
            {
                Log.Verbose("Request does not match path");
                if (Next != null)
                    await Next.Invoke(context);
                return;
            }

            Log.Verbose("Get current value");
            // A missing or unreadable cookie falls back to a fresh T.
            T storageItem = GetCookieStorageItemFromRequestCookies(context.Request.Cookies) ?? new T();

            if (context.Request.Query.Any())
            {
                storageItem.UpdateFromQueryStringParameters(context.Request.Query);
            }

            CookieStorage<T>.Current = storageItem;
            {
                var init = CookieStorage<T>.Current as IInitializable;
                init?.Initialize();
            }
            var debug = context.Request.Query["CookieStorageDebug"];
            // When CookieStorageDebug equals this cookie's name, the item's JSON is shown instead
            // of running the rest of the pipeline. The save step below still runs.
            if (debug == CookieStorage<T>.CookieName)
            {
                // show debug screen
                await context.Response.WriteAsync(GenerateDebugHtml(storageItem));
            }
            else
            {
                if (Next != null)
                    await Next.Invoke(context);
            }
            Log.Verbose("Back from pipeline");
            if (CookieStorage<T>.Deleted)
            {
                Log.Debug("Item is deleted");
                // Delete cookie
                SaveCookieStorateItemToResponse(null, context.Response.Cookies);
            }
            else
            {
                // The cookie is written only when IsDirty is set. A freshly loaded item starts
                // clean, so an untouched cookie is not resent.
                storageItem = CookieStorage<T>.Current;
                if (storageItem.IsDirty)
                {
                    Log.Debug("Item was changed");
                    // save cookie
                    SaveCookieStorateItemToResponse(storageItem, context.Response.Cookies);
                }
                else
                {
                    Log.Debug("CookieStorage value is not dirty:" + CookieStorage<T>.CookieName);
                }
            }

            Log.Verbose("done");
        }

        /// <summary>
        /// A cookie path of "/" matches every request. Otherwise a trailing slash is dropped and
        /// segment matching is used, so "/account/" matches "/account" and "/account/login" but not
        /// "/accounts".
        /// </summary>
        private bool MatchesPath(PathString requestPath)
        {
            string path = CookieStorage<T>.CookiePath.ToString();
            if (path.Length == 1) return true;
            if (path.Length > 1 && path.EndsWith("/"))
            {
                path = path.Substring(0, path.Length - 1);
            }
            return requestPath.StartsWithSegments(new PathString(path));
        }

        private static string GenerateDebugHtml(T item)
        {
            var json = JsonConvert.SerializeObject(item, Formatting.Indented, CookieStorageFactory.Settings);
            string title = "CookieStorage<" + typeof(T).Name + ">";
            return $@"
<html>
    <head><title>{HttpUtility.HtmlEncode(title)}</title></head>
    <body>
        <h1>{HttpUtility.HtmlEncode(title)}</h1>
        <pre>{HttpUtility.HtmlEncode(json)}</pre>
    </body
</html>";
        }

        private static void SaveCookieStorateItemToResponse(T item, ResponseCookieCollection cookies)
        {
            Log.Verbose("SaveCookieStorateItemToResponse");
            if (item == null)
            {
                Log.Debug("Deleting cookie: " + CookieStorage<T>.CookieName);
                // The deletion uses the same path as the append, so the cookie being removed is
                // the one this middleware wrote.
                cookies.Delete(CookieStorage<T>.CookieName, new CookieOptions() { Path = CookieStorage<T>.CookiePath.ToString() });
                return;
            }

            var value = SerializeToCookieValue(item);

            // An oversized value only logs a warning; the cookie is still appended.
            if (value.Length > 4096)
            {
                Log.Warn("Cookie is too large for storage. This needs to be fixed.");
            }
            cookies.Append(CookieStorage<T>.CookieName, value, new CookieOptions()
            {
                Path = CookieStorage<T>.CookiePath.ToString(),
                HttpOnly = true
            });
            Log.Debug("Set cookie " + CookieStorage<T>.CookieName + " Path: " + CookieStorage<T>.CookiePath + " value: " + value);
        }

        private static T GetCookieStorageItemFromRequestCookies(RequestCookieCollection cookies)
        {
            var cookieValue = cookies[CookieStorage<T>.CookieName];
            if (cookieValue == null) return null;
            try
            {
                var item = DeserializeFromCookieValue(cookieValue);
                // IsDirty is cleared after loading so deserialization itself does not count as a
                // change.
                item.IsDirty = false;
                return item;
            }
            catch (Exception ex)
            {
                // Corrupt values are logged and treated as absent rather than failing the request.
                Log.Error("Unable to deserialize " + CookieStorage<T>.CookieName + " cookie from request", ex);
            }

            return null;
        }


        /// <summary>
        /// Decoding reverses SerializeToCookieValue. Uncompressed values are recognized by
        /// IsUtf8Json, and anything else is assumed to be gzip data.
        /// </summary>
        public static T DeserializeFromCookieValue(string httpCookie)
        {
            var data = Convert.FromBase64String(httpCookie);
            string text;
            if (IsUtf8Json(data))
            {
                text = Encoding.UTF8.GetString(data);
            }
            else
            {
                text = Unzip(data);
            }
            return JsonConvert.DeserializeObject<T>(text, CookieStorageFactory.Settings);
        }

        /// <summary>
        /// Empty data counts as text and a single byte does not. Otherwise the data counts as JSON
        /// text only when it is bracketed as an object or array and is valid UTF-8.
        /// </summary>
        private static bool IsUtf8Json(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return true;
            }
            if (data.Length == 1)
            {
                return false;
            }
            if (data[0] == 123 && data[data.Length - 1] == 125) // {}
            {
                if (StringUtil.IsUtf8(data)) return true;
            }
            if (data[0] == 91 && data[data.Length - 1] == 93) // []
            {
                if (StringUtil.IsUtf8(data)) return true;
            }
            return false;
        }

        public static string SerializeToCookieValue(T item)
        {
            var json = JsonConvert.SerializeObject(item, CookieStorageFactory.Settings);

            byte[] data;
            // The 300 threshold counts characters of JSON. Shorter values stay plain UTF-8, so
            // small cookies skip compression.
            if (json.Length > 300)
            {
                data = Zip(json);
            }
            else
            {
                data = Encoding.UTF8.GetBytes(json);
            }


            return Convert.ToBase64String(data);
        }
        private static byte[] Zip(string text)
        {
            using (var input = new MemoryStream(Encoding.UTF8.GetBytes(text)))
            {
                using (var output = new MemoryStream())
                {
                    // The GZipStream must be disposed before output.ToArray so its final block is
                    // flushed into output. That is why it has its own inner using.
                    using (var stream = new GZipStream(output, CompressionMode.Compress))
                    {
                        input.CopyTo(stream);
                    }
                    return output.ToArray();
                }
            }
        }

        private static string Unzip(byte[] data)
        {
            using (var input = new MemoryStream(data))
            {
                using (var output = new MemoryStream())
                {
                    using (var stream = new GZipStream(input, CompressionMode.Decompress))
                    {
                        stream.CopyTo(output);
                    }
                    return Encoding.UTF8.GetString(output.ToArray());
                }
            }
        }
    }
}
