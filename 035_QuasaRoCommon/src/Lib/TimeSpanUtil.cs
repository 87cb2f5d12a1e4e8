using System;
using System.Collections.Generic;

namespace QuasaRo.Common.Lib
{
    public static class TimeSpanUtil
    {
        /// <summary>
        /// Readable text such as "1 d 2 h 5 min" or "30 s"; parts that are zero are left out.
        /// </summary>
        public static string Format(TimeSpan timeSpan)
        {
            var parts = new List<string>();
            var t = timeSpan.Duration();
            if (t.Days > 0) parts.Add(t.Days + " d");
            if (t.Hours > 0) parts.Add(t.Hours + " h");
            if (t.Minutes > 0) parts.Add(t.Minutes + " min");
            if (t.Seconds > 0 || parts.Count == 0) parts.Add(t.Seconds + " s");
            return (timeSpan < TimeSpan.Zero ? "-" : "") + string.Join(" ", parts);
        }
    }
}
