/*
 * An agreement history record for one user and one agreement, adding both ids and the user's name
 * to the base fields.
 */
using QuasaRo.Common.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.Core.Common.Data
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ConsentAgreementHistoryData : AgreementHistoryDataBase
    {
        public int ConsentUserId { get; set; }

        public int ConsentAgreementId { get; set; }

        public string ConsentUserName { get; set; }
    }
}
