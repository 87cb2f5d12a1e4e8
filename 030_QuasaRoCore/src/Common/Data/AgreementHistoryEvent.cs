/*
 * One entry in an agreement's history: when it happened, what kind of event it was, who did it,
 * and the state and expiry it set.
 */
using System;
using QuasaRo.Common.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.Core.Common.Data
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class AgreementHistoryEvent
    {
        public DateTimeOffset Date { get; set; }

        public AgreementHistoryEventType Type { get; set; }

        public Actor Actor { get; set; }

        public string Description { get; set; }

        public DateTimeOffset? ValidToDate { get; set; }

        public AgreementState? State { get; set; }


        /// <summary>
        /// OldState and OldValidToDate are excluded from JSON, so the earlier values exist only in
        /// memory and are gone after serialization.
        /// </summary>
        [JsonIgnore]
        public AgreementState? OldState { get; set; }

        [JsonIgnore]
        public DateTimeOffset? OldValidToDate { get; set; }
    }
}
