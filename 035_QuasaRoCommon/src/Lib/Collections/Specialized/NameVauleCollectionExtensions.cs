/*
 * Reads a setting by key from a NameValueCollection and passes its text to StringConverterUtil
 * together with a fallback value for conversion to int, bool or TimeSpan. The text is null when
 * the key is absent.
 */
using System;
using System.Collections.Specialized;

namespace QuasaRo.Common.Lib.Collections.Specialized
{
    public static class NameVauleCollectionExtensions
    {
        public static int GetAsInt(this NameValueCollection appSettings, string key, int defaultValue)
        {
            return StringConverterUtil.ConvertToInt(appSettings[key], defaultValue);
        }

        public static bool GetAsBool(this NameValueCollection appSettings, string key, bool defaultValue = false)
        {
            return StringConverterUtil.ConvertToBool(appSettings[key], defaultValue);
        }

        public static TimeSpan GetAsTimeSpan(this NameValueCollection appSettings, string key, TimeSpan? defaultValue = null)
        {
            return StringConverterUtil.ConvertToTimeSpan(appSettings[key], defaultValue);
        }
    }
}
