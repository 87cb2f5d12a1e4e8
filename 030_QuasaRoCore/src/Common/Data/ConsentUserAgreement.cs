/*
 * Links one user to one agreement with the consent status, an optional expiry, the creation date
 * and the agreement itself.
 */
using System;
using QuasaRo.Common.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.Core.Common.Data
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ConsentUserAgreement
    {
        public int ConsentUserId { get; set; }

        public int ConsentAgreementId { get; set; }

        public ConsentStatus Status { get; set; }

        public DateTimeOffset? ValidToDate { get; set; }

        public DateTimeOffset DateCreated { get; set; }

        public ConsentAgreement ConsentAgreement { get; set; }
    }
}
