/*
 * A person asked to consent, with contact details, tracking info, their agreements and media
 * items, and a combined status flag.
 */
using System;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.Core.Common.Data
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ConsentUser
    {
        public int Id { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Email { get; set; }

        public string Comment { get; set; }

        public DateTimeOffset? AuthTokenExpires { get; set; }

        public ConsentUserInfo Info { get; set; }

        public ConsentUserAgreementData[] ConsentUserAgreements { get; set; }

        public MediaItem[] MediaItems { get; set; }


        /// <summary>
        /// This is a flag type, not ConsentStatus, so it can hold several combined states, such as
        /// those GetFilterStatus builds.
        /// </summary>
        public ConsentUserAgreementStatusFilterFlag ConsentStatus { get; set; }
    }
}
