/*
 * Timing and recipient settings for agreement invites, reminders and reports. The defaults apply
 * when a value is absent from the JSON.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.Core.Common.Data
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ConsentAgreementSettings
    {
        /// <summary>
        /// Defaults in hours: 72 is three days for a login link, and 168 is seven days between
        /// reminders.
        /// </summary>
        public int LoginLinkValidHours { get; set; } = 72;

        public int MaxNoOfReminderEmail { get; set; } = 3;

        [Obsolete("Reminders/Invites are not delayed, they are sent out immediately")]
        public int NotificationDelayHours { get; set; } = 24;

        public int ReminderIntervalHours { get; set; } = 168;

        public int ReportIntervalDays { get; set; } = 7;

        public string ReportRecipientEmail { get; set; }
    }
}
