using System;
using System.Globalization;

namespace QuasaRo.Common.Lib
{
    /// <summary>
    /// Converts setting strings to values; an empty or invalid string gives the default value.
    /// </summary>
    public static class StringConverterUtil
    {
        private static readonly string[] ByteUnits = { "b", "kb", "mb", "gb", "tb" };

        public static bool ConvertToBool(this string value, bool defaultValue = false)
        {
            return bool.TryParse(value?.Trim(), out var result) ? result : defaultValue;
        }

        public static int ConvertToInt(this string value, int defaultValue = 0)
        {
            return int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
        }

        public static long ConvertToLong(this string value, long defaultValue = 0)
        {
            return long.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
        }

        /// <summary>
        /// Reads a TimeSpan ("00:05:00", "1.02:00:00"); without a default an invalid value gives
        /// TimeSpan.Zero.
        /// </summary>
        public static TimeSpan ConvertToTimeSpan(this string value, TimeSpan? defaultValue = null)
        {
            return TimeSpan.TryParse(value?.Trim(), CultureInfo.InvariantCulture, out var result) ? result : defaultValue ?? TimeSpan.Zero;
        }

        /// <summary>
        /// Reads a size such as "300Mb", "3 GB", "512kb" or "1024" (bytes); units are powers of
        /// 1024 and case does not matter. An empty or invalid value gives defaultValue, or a
        /// FormatException when there is none.
        /// </summary>
        public static long ParseByteString(this string value, long? defaultValue = null)
        {
            var text = value?.Trim().ToLowerInvariant();
            if (!string.IsNullOrEmpty(text))
            {
                var i = 0;
                while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.'))
                    i++;
                var unit = text.Substring(i).Trim();
                if (unit.Length == 1 && unit != "b")
                    unit += "b";
                var exponent = unit.Length == 0 ? 0 : Array.IndexOf(ByteUnits, unit);
                if (i > 0 && exponent >= 0 && double.TryParse(text.Substring(0, i), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                    return (long)(number * Math.Pow(1024, exponent));
            }
            if (defaultValue.HasValue)
                return defaultValue.Value;
            throw new FormatException("Cannot parse '" + value + "' as a byte size.");
        }

        /// <summary>
        /// Writes a byte count with the largest unit that keeps it at or above 1, e.g. 1536 as
        /// "1.5 KB".
        /// </summary>
        public static string ConvertBytesToString(long bytes)
        {
            double size = bytes;
            var unit = 0;
            while (Math.Abs(size) >= 1024 && unit < ByteUnits.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return unit == 0
                ? bytes + " B"
                : size.ToString("0.##", CultureInfo.InvariantCulture) + " " + ByteUnits[unit].ToUpperInvariant();
        }
    }
}
