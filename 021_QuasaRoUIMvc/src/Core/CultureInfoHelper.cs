/*
 * Turns a culture name into a CultureInfo or null. Empty input gives null, and "nb" in any case
 * becomes "no". A name that CultureInfo rejects is retried using the text before its first comma,
 * so "de-DE, en;q=0.8" retries "de-DE". Without a usable comma the result is null.
 */
using System;
using System.Globalization;

namespace QuasaRo.UI.Mvc.Core
{
    public static class CultureInfoHelper
    {
        public static CultureInfo ParseCulture(string culture)
        {
            if(string.IsNullOrEmpty(culture))
            {
                return null;
            }
            if (culture.ToLower() == "nb")
            {
                culture = "no";
            }
            try
            {
                return new CultureInfo(culture);
            }
            catch (Exception)
            {
                var ix = culture.IndexOf(",", StringComparison.Ordinal);
                if (ix <= 0)
                {
                    return null;
                }
                return ParseCulture(culture.Substring(0, ix).Trim());
            }

        }
    }
}
