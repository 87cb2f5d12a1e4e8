/*
 * Fields shared by agreement history records: a name, the current state and an expiry date that is
 * nullable, so a record may have none.
 */
using System;
using QuasaRo.Common.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.Core.Common.Data
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public abstract class AgreementHistoryDataBase
    {
        public string Name { get; set; }

        public AgreementState CurrentState { get; set; }

        public DateTimeOffset? ValidToDate { get; set; }
    }
}
