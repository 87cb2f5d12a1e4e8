/*
 * TryGetValue overloads return false only when the collection is null or the key is absent. A
 * present key returns true even when its value cannot be parsed, and the out value is then null,
 * or DirectInsert for InsertMode.
 */
using System.Collections.Generic;
using Microsoft.Owin;

namespace QuasaRo.UI.Mvc.Core
{
    public static class ReadableStringCollectionExtensions
    {
        public static bool TryGetValue(this IReadableStringCollection query, string key, out string s)
        {
            s = null;
            if (query == null || (query[key] == null))
            {
                return false;
            }
            var originalValue = query[key];
            // Empty or whitespace text is reported as present but null.
            if (string.IsNullOrWhiteSpace(originalValue))
            {
                originalValue = null;
            }
            s = originalValue;
            return true;
        }

        public static bool TryGetValue(this IReadableStringCollection query, string key, out int? i)
        {
            i = null;
            if (query == null || (query[key] == null))
            {
                return false;
            }
            int ival;
            // A non-numeric value such as "abc" still returns true, with a null result.
            if (int.TryParse(query[key], out ival))
            {
                i = ival;
            }
            return true;
        }

        public static bool TryGetValue(this IReadableStringCollection query, string key, out bool? b)
        {
            b = null;
            if (query == null || (query[key] == null))
            {
                return false;
            }
            bool bval;
            if (bool.TryParse(query[key], out bval))
            {
                b = bval;
            }
            return true;
        }

        public static bool TryGetValue(this IReadableStringCollection query, string key, out InsertMode b)
        {
            b = InsertMode.DirectInsert;
            if (query == null || (query[key] == null))
            {
                return false;
            }
            var originalValue = query[key];
            // Enum.Parse is case-sensitive here and also accepts numeric strings. An unknown name
            // throws ArgumentException rather than returning false.
            var mode = (InsertMode)(System.Enum.Parse(typeof(InsertMode), originalValue));
            b = mode;
            return true;
        }

        public static bool TryGetValue(this IReadableStringCollection query, string key, out IList<int> iList)
        {
            iList = null;
            if (query == null || (query[key] == null))
            {
                return false;
            }
            var originalValue = query[key];
            if (string.IsNullOrWhiteSpace(originalValue))
            {
                return true;
            }
            // Pieces that are not integers are skipped, so "3,x,5" gives [3,5]. If no piece
            // parses, as with "x", the list stays null while the method still returns true.
            var values = originalValue.Split(',');
            foreach (var value in values)
            {
                int intValue;
                if (int.TryParse(value, out intValue))
                {
                    if (iList == null)
                    {
                        iList = new List<int>();
                    }
                    iList.Add(intValue);
                }
            }
            return true;
        }
    }
}
