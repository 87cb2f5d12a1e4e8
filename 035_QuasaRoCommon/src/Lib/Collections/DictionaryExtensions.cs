using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace QuasaRo.Common.Lib.Collections
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// 取得網頁的 QueryString.
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        public static string ToQuery(this IDictionary<string, string> dic)
        {
            // A null or empty dictionary gives null, not an empty string.
            if (dic == null || dic.Count == 0)
            {
                return null;
            }

            // Pairs follow the dictionary's enumeration order, and keys and values are
            // URL-encoded. For example, {"a b": "1&2"} gives "a+b=1%262".
            return dic
                .Select(p => WebUtility.UrlEncode(p.Key) + "=" + WebUtility.UrlEncode(p.Value))
                .Aggregate((a, b) => a + "&" + b);
        }

        /// <summary>
        /// 設置值 (覆蓋).
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="dic"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void Set<TKey, TValue>(this IDictionary<TKey, TValue> dic, TKey key, TValue value)
        {
            // Adds the key or overwrites its value. Unlike Get, a null dictionary is not
            // tolerated.
            if (dic.ContainsKey(key))
            {
                dic[key] = value;
                return;
            }

            dic.Add(key, value);
        }

        /// <summary>
        /// 取得值.
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="dic"></param>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static TValue Get<TKey, TValue>(this IDictionary<TKey, TValue> dic, TKey key, TValue defaultValue = default)
        {
            if (dic == null)
            {
                return defaultValue;
            }

            // A missing key gives defaultValue rather than throwing.
            if (!dic.ContainsKey(key))
            {
                return defaultValue;
            }

            return dic[key];
        }

        /// <summary>
        /// 轉換成 Int.
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="dic"></param>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        public static int GetInt<TKey, TValue>(this IDictionary<TKey, TValue> dic, TKey key, int defaultValue = 0)
        {
            // Missing keys, null values, text that is not a number and numbers outside the int
            // range all give defaultValue. For example, "42" gives 42, while "4.2" gives the
            // default.
            var s = dic.Get(key, default(TValue))?.ToString();
            if (int.TryParse(s, out int n))
            {
                return n;
            }

            return defaultValue;
        }
    }
}
