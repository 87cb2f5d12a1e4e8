using System;
using System.Globalization;

namespace QuasaRo.Common.Lib.Web
{
    public static class Rfc822DateTimeUtil
    {
        /// <summary>
        /// The time as an HTTP date (RFC 822/1123), e.g. "Sun, 06 Nov 1994 08:49:37 GMT". The
        /// value is taken as UTC.
        /// </summary>
        public static string ToString(DateTime utcDateTime)
        {
            return utcDateTime.ToString("r", CultureInfo.InvariantCulture);
        }
    }
}
