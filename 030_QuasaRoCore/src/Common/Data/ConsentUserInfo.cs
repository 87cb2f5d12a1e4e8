/*
 * Email and login tracking for a consent user, stored as a JSON string, with conversion to and
 * from that string.
 */
using System;
using QuasaRo.Common.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using JsonConverter = QuasaRo.Common.Serialization.JsonConverter;

namespace QuasaRo.Core.Common.Data
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ConsentUserInfo
    {
        public string LastEmailErrorMessage { get; set; }

        public DateTimeOffset? LastLogin { get; set; }

        public DateTimeOffset? LastConsentInviteSent { get; set; }

        public int NoOfInvitesSent { get; set; }

        public int NoOfEmailErrors { get; set; }

        public DateTimeOffset? LastEmailErrorDate { get; set; }


        public string ToJson()
        {
            return JsonConverter.Default.Serialize(this);
        }


        /// <summary>
        /// Uses the same converter as ToJson. When deserialization returns null, a fresh instance
        /// with all fields empty or zero is returned instead.
        /// </summary>
        public static ConsentUserInfo Parse(string json)
        {
            return JsonConverter.Default.Deserialize<ConsentUserInfo>(json) ?? new ConsentUserInfo();
        }
    }
}
