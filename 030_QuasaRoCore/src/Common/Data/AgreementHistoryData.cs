/*
 * An agreement history record that adds an identifier and the agreement type to the shared name,
 * state and expiry fields.
 */
using QuasaRo.Common.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.Core.Common.Data
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class AgreementHistoryData : AgreementHistoryDataBase
    {
        public int Id { get; set; }

        public AgreementType AgreementType { get; set; }
    }
}
