using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace QuasaRo.Common.Lib
{
    public static class StringUtil
    {
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// True when the bytes are valid UTF-8 (plain ASCII included).
        /// </summary>
        public static bool IsUtf8(byte[] data)
        {
            if (data == null)
                return false;
            try
            {
                StrictUtf8.GetString(data);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// True when the bytes hold characters 0x80-0xFF that are not valid UTF-8, as text in the
        /// Mac Roman code page has.
        /// </summary>
        public static bool IsMacintosh(byte[] data)
        {
            if (data == null)
                return false;
            foreach (var b in data)
            {
                if (b >= 0x80)
                    return !IsUtf8(data);
            }
            return false;
        }

        /// <summary>
        /// The number in value, or defaultValue when value is not an integer.
        /// </summary>
        public static int ToInt32(string value, int defaultValue)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
        }

        public static int ToInt(string value, int defaultValue = 0)
        {
            return ToInt32(value, defaultValue);
        }

        /// <summary>
        /// Turns every line break (\r\n, \r or \n) into Environment.NewLine.
        /// </summary>
        public static string FixNewLine(string value)
        {
            if (value == null)
                return null;
            return value.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", Environment.NewLine);
        }

        /// <summary>
        /// Parses a decimal written with either '.' or ',' as decimal separator. An empty value
        /// gives null when nullable, otherwise a FormatException.
        /// </summary>
        public static decimal? ParseDecimal(string value, bool nullable)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                if (nullable)
                    return null;
                throw new FormatException("A value is required.");
            }
            var text = value.Trim().Replace(" ", "");
            // With both separators present the last one is the decimal separator.
            var lastDot = text.LastIndexOf('.');
            var lastComma = text.LastIndexOf(',');
            if (lastComma > lastDot)
                text = text.Replace(".", "").Replace(',', '.');
            else
                text = text.Replace(",", "");
            return decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The text with its first character in lower case ("PageSize" gives "pageSize").
        /// </summary>
        public static string ToCamelCase(this string value)
        {
            if (string.IsNullOrEmpty(value) || char.IsLower(value[0]))
                return value;
            return char.ToLowerInvariant(value[0]) + value.Substring(1);
        }

        /// <summary>
        /// True when the text, trimmed, starts with '{' and ends with '}'.
        /// </summary>
        public static bool IsJsonObject(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            var text = value.Trim();
            return text.StartsWith("{") && text.EndsWith("}");
        }

        /// <summary>
        /// The numbers of a list such as "1, 2,3"; empty entries are skipped, so null or blank
        /// gives an empty array. A part that is no number throws FormatException.
        /// </summary>
        public static int[] ToIntArray(this string value, char separator)
        {
            if (value == null)
                return new int[0];
            return value.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries)
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(part => int.Parse(part.Trim(), CultureInfo.InvariantCulture))
                .ToArray();
        }
    }
}
