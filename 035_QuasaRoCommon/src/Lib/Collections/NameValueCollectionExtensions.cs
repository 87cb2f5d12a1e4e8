/*
 * Reads and writes NameValueCollection entries. It parses a loose boolean from a value, serializes
 * every key and value into a URL-encoded query string, and adds a non-default value under a
 * camel-cased key.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;

namespace QuasaRo.Common.Lib.Collections
{
    public static class NameValueCollectionExtensions
    {
        /// <summary>
        /// 取得布林
        /// </summary>
        /// <param name="col"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static bool GetBool(this NameValueCollection col, string key)
        {
            var value = col[key];
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            // Lowercasing makes the match case-insensitive, so "YES" and "True" give true; any
            // other text, including "on" or "0", gives false.
            var s = value.ToLower();
            if (s == "true" || s == "absolutely" || s == "1" || s == "yes" || s == "ofcourse" || s == "hellyeah")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 返回 key=value&key=value 格式的字串.
        /// </summary>
        /// <param name="col"></param>
        /// <returns></returns>
        public static string ToQuery(this NameValueCollection col)
        {
            if (col == null || !col.HasKeys())
            {
                return null;
            }

            // Each key expands to one encoded pair per value, so a key "k" holding "a" and "b"
            // becomes "k=a&k=b"; keys with no values add nothing.
            return Enumerable.Range(0, col.Count)
                .SelectMany(i =>
                {
                    var key = col.Keys[i];
                    var values = col.GetValues(i);
                    var result = new List<string>();
                    if (values == null || values.Length == 0)
                    {
                        return result;
                    }

                    result.AddRange(values.Select(value => WebUtility.UrlEncode(key) + "=" + WebUtility.UrlEncode(value)));
                    return result;
                }).Aggregate((a, b) => a + "&" + b);
        }

        internal static void AddCamelIfDiffers<T>(this NameValueCollection nvc, string key, T value, T defaultValue = default)
        {
            // Null values are skipped first so the later ToString call cannot fail, then values
            // equal to the default, then those whose text is blank.
            if (value == null)
            {
                return;
            }

            if (object.Equals(value, defaultValue))
            {
                return; // 略過預設值
            }

            var camelKey = key.ToCamelCase();
            var strValue = value.ToString();
            if (string.IsNullOrWhiteSpace(strValue))
            {
                return;
            }

            nvc.Add(camelKey, strValue);
        }
    }
}
