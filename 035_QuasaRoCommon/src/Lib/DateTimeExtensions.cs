using System;

namespace QuasaRo.Common.Lib
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The first multiple of <paramref name="d"/> at or after <paramref name="dt"/> (dt itself
        /// when it already is one), with dt's Kind; e.g. 12:00:01 rounded up to a minute is 12:01:00.
        /// </summary>
        public static DateTime RoundUp(this DateTime dt, TimeSpan d)
        {
            return new DateTime((dt.Ticks + d.Ticks - 1) / d.Ticks * d.Ticks, dt.Kind);
        }
    }
}
