/*
 * Stores an instance's time zone in its settings as a serialized TimeZoneInfo string and reads it
 * back.
 */
using QuasaRo.Core.Common.Logging;
using System;

namespace QuasaRo.Core.Configuration
{
    public static class InstanceSettingsExtensions
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(InstanceSettingsExtensions));

        public static TimeZoneInfo GetTimeZone(this InstanceSettings instanceSettings)
        {
            // Null settings, a blank string and, below, a string that fails to parse all fall back
            // to the machine's local time zone.
            if (string.IsNullOrWhiteSpace(instanceSettings?.TimeZoneString))
            {
                return TimeZoneInfo.Local;
            }

            try
            {
                return TimeZoneInfo.FromSerializedString(instanceSettings.TimeZoneString);
            }
            catch (Exception exception)
            {
                Log.Warn("Failed to parse TimeZoneString " + instanceSettings.TimeZoneString, exception);
                return TimeZoneInfo.Local;
            }
        }

        public static void SetTimeZone(this InstanceSettings instanceSettings, TimeZoneInfo timeZoneInfo)
        {
            if (instanceSettings == null)
            {
                return;
            }

            // A null time zone clears the stored string, which GetTimeZone then reads back as the
            // local zone.
            instanceSettings.TimeZoneString = timeZoneInfo?.ToSerializedString();
        }
    }
}
