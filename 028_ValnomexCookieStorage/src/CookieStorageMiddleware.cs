/*
 * Loads a cookie-backed item of type T for each OWIN request under the cookie path, and writes it
 * back after the rest of the pipeline runs if it changed or was deleted. Invoke decodes the
 * request cookie, optionally applies query parameters, publishes the item through
 * CookieStorage<T>.Current and calls the next middleware. The cookie value is Base64 of either
 * plain UTF-8 JSON or gzip-compressed JSON. SerializeToCookieValue and DeserializeFromCookieValue
 * form a matching pair, and IsUtf8Json tells the two encodings apart on read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using QuasaRo.Common.Lib;
using QuasaRo.Core.Common.Logging;
using Microsoft.Owin;
using Newtonsoft.Json;
using Owin;

namespace Valnomex.CookieStorage
{
    public class CookieStorageMiddleware<T> : OwinMiddleware
        where T : class, ICookieStorageItem, new()
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (CookieStorageMiddleware<T>));

        public CookieStorageMiddleware(OwinMiddleware next) : base(next)
        {
        }

        public override async Task Invoke(IOwinContext context)
        {
            if (!MatchesPath(context.Request.Path))
            {
                if (Next != null)
                {
                    await Next.Invoke(context);
                }
                return;
            }

            // A missing or undecodable cookie gives null, and a fresh T then starts from its
            // defaults.
            var item = GetCookieStorageItemFromRequestCookies(context.Request.Cookies);

            if (item == null)
                item = new T();

            
            // Query parameters are applied only when some are present and the path matches
            // UpdateFromQueryPathRegex; a blank pattern allows every path.
            if (context.Request.Query.Any() && ShouldUpdateFromQuery(context.Request.Path))
            {
                item.UpdateFromQueryStringParameters(context.Request.Query);
            }

            // Initialize runs after the query update, so it sees the final starting state, and it
            // runs only when T implements IInitializable.
            CookieStorage<T>.Current = item;
            (CookieStorage<T>.Current as IInitializable)?.Initialize();

            /*  Intended for debugging of configurations when trouble cannot easily be solved
            *   by simple inspection of the browser cookie. Remember to remove the CookieStorageDebug url parameter
            *   from the query once debugging is complete.
            */
            if (context.Request.Query["CookieStorageDebug"] == CookieStorage<T>.CookieName)
            {
                // When the CookieStorageDebug query value equals the cookie name, the response is
                // the item's JSON as HTML and the rest of the pipeline is skipped; the save step
                // below still runs.
                await context.Response.WriteAsync( GenerateDebugHtml(item) );
            }
            else if (Next != null)
            {
                await Next.Invoke(context);
            }

            // Deletion takes precedence over changes.
            if (CookieStorage<T>.Deleted)
            {
                Log.Debug("Item is deleted");
                SaveCookieStorageItemToResponse(null, context.Response.Cookies);
            }
            else
            {
                // Current is read again here because downstream code may have replaced the item
                // through the setter.
                item = CookieStorage<T>.Current;
                if (item.IsDirty)
                {
                    Log.Debug("Item was changed");
                    SaveCookieStorageItemToResponse(item, context.Response.Cookies);
                }
            }
        }

        private bool ShouldUpdateFromQuery(PathString requestPath)
        {
            var regexpattern = CookieStorage<T>.UpdateFromQueryPathRegex;
            if (String.IsNullOrWhiteSpace(regexpattern))
            {
                return true;
            }
            // Example: the pattern "^/shop" with IgnoreCase matches "/Shop/cart".
            return Regex.IsMatch(requestPath.ToString(), regexpattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);
        }

        private bool MatchesPath(PathString requestPath)
        {
            var prefix = CookieStorage<T>.CookiePath.ToString();

            // CookiePath always starts with "/", so a length of 1 means the root path.
            if (prefix.Length == 1)
            {
                // Wildcard match for path "/"
                return true;
            }

            // StartsWithSegments needs the prefix without a trailing slash: "/account/" becomes
            // "/account", which matches "/account" and "/account/x" but not "/accounts".
            if (prefix.Length > 1 && prefix.EndsWith("/"))
            {
                prefix = prefix.Substring(0, prefix.Length - 1);
            }

            return requestPath.StartsWithSegments(new PathString(prefix));
        }

        private static string GenerateDebugHtml(T item)
        {
            // The title and the JSON are both HTML-encoded before they are placed in the page.
            var json = JsonConvert.SerializeObject(item, Formatting.Indented, CookieStorageFactory.Settings);
            var title = "CookieStorage<" + typeof (T).Name + ">";
            return string.Format(@"
<html>
    <head><title>{0}</title></head>
    <body>
        <h1>{0}</h1>
        <pre>{1}</pre>
    </body
</html>", HttpUtility.HtmlEncode(title), HttpUtility.HtmlEncode(json));
        }

        private static void SaveCookieStorageItemToResponse(T item, ResponseCookieCollection cookies)
        {
            // Append and Delete use the same options, so a delete targets the cookie at the same
            // path.
            var options = new CookieOptions
            {
                Path = CookieStorage<T>.CookiePath.ToString(),
                HttpOnly = true,
                SameSite = HttpCookieSettingsUtil.SameSite,
                Secure = HttpCookieSettingsUtil.Secure
            };

            if (item == null)
            {
                Log.Verbose("Deleting cookie: " + CookieStorage<T>.CookieName);

                cookies.Delete(CookieStorage<T>.CookieName, options);
            }
            else
            {
                string httpCookie = SerializeToCookieValue(item);

                // Example: path "/" costs 1+7=8, Secure 8, HttpOnly 10 and SameSite Lax 11+3=14.
                // That leaves 4090-40=4050 characters. An oversized value is only logged and is
                // still appended.
                var remainingBytes = 4090; //4kb minus a little to allow for browsers that include the cookie expiry field

                //Reduce remaining available chars by the length of the cookie prototype (key name, etc.)
                if (!string.IsNullOrEmpty(options.Path))
                    remainingBytes -= (options.Path.Length + ("; path=".Length));

                if (options.Secure) remainingBytes -= ("; secure".Length);
                if (options.HttpOnly) remainingBytes -= ("; HttpOnly".Length);
                if (options.SameSite.HasValue) remainingBytes -= ("; SameSite=".Length + options.SameSite.Value.ToString().Length);

                //chars == bytes if cookie is saved as uf8-json
                if (httpCookie.Length > remainingBytes)
                {
                    Log.Warn("Cookie is too large for storage. This needs to be fixed.");
                }

                cookies.Append(CookieStorage<T>.CookieName, httpCookie, options);

                Log.Verbose(string.Format("Set cookie {0} Path: {1} value: {2}",
                    CookieStorage<T>.CookieName,
                    CookieStorage<T>.CookiePath,
                    httpCookie));
            }
        }

        private static T GetCookieStorageItemFromRequestCookies(RequestCookieCollection cookies)
        {
            string httpCookieValue = cookies[CookieStorage<T>.CookieName];
            // No cookie yields null. A value that fails Base64, gzip or JSON decoding is logged
            // and also yields null, so the request continues with a new item.
            if (httpCookieValue == null)
            {
                return null;
            }

            try
            {
                var cookieStorageItem = DeserializeFromCookieValue(httpCookieValue);
                // A freshly read item starts clean, so only changes made during this request cause
                // it to be written back.
                cookieStorageItem.IsDirty = false;
                return cookieStorageItem;
            }
            catch (Exception ex)
            {
                Log.Error("Unable to deserialize " + CookieStorage<T>.CookieName + " cookie from request", ex);
            }

            return null;
        }

        public static T DeserializeFromCookieValue(string httpCookie)
        {
            // Invalid Base64 throws FormatException here; GetCookieStorageItemFromRequestCookies
            // catches it.
            var data = Convert.FromBase64String(httpCookie);

            return JsonConvert.DeserializeObject<T>(
                IsUtf8Json(data) ? Encoding.UTF8.GetString(data) : Unzip(data),
                CookieStorageFactory.Settings);
        }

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

            // Gzip output begins with a fixed header byte that is neither '{' nor '[', so
            // compressed data reaches the final false.
            if (data[0] == '{' && data[data.Length - 1] == '}' && StringUtil.IsUtf8(data))
            {
                return true;
            }

            if (data[0] == '[' && data[data.Length - 1] == ']' && StringUtil.IsUtf8(data))
            {
                return true;
            }

            return false;
        }

        public static string SerializeToCookieValue(T item)
        {
            var json = JsonConvert.SerializeObject(item, CookieStorageFactory.Settings);
            // JSON longer than 300 characters is gzip-compressed, and shorter JSON is stored as
            // raw UTF-8. Example: 100 characters of ASCII JSON become 100 bytes, and then 136
            // Base64 characters.
            var data = json.Length > 300
                ? Zip(json)
                : Encoding.UTF8.GetBytes(json);
            return Convert.ToBase64String(data);
        }

        private static byte[] Zip(string text)
        {
            using (var srcMemStream = new MemoryStream(Encoding.UTF8.GetBytes(text)))
            {
                using (var dstMemStream = new MemoryStream())
                {
                    // The GZipStream must be disposed before ToArray so that it flushes its last
                    // block and trailer. Disposing it also closes dstMemStream, but
                    // MemoryStream.ToArray still works on a closed stream.
                    using (var gzip = new GZipStream(dstMemStream, CompressionMode.Compress))
                    {
                        srcMemStream.CopyTo(gzip);
                    }
                    return dstMemStream.ToArray();
                }
            }
        }

        private static string Unzip(byte[] data)
        {
            using (var srcMemStream = new MemoryStream(data))
            {
                using (var outMemStream = new MemoryStream())
                {
                    using (var gzipStream = new GZipStream(srcMemStream, CompressionMode.Decompress))
                    {
                        gzipStream.CopyTo(outMemStream);
                    }
                    // The bytes are decoded as UTF-8 to match the encoding used in Zip.
                    return Encoding.UTF8.GetString(outMemStream.ToArray());
                }
            }
        }
    }
}
