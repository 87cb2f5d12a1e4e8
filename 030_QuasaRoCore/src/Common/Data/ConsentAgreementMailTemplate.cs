/*
 * Subject, body and button text of an agreement email, serialized with camel-case names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.Core.Common.Data
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ConsentAgreementMailTemplate
    {
        public string Subject { get; set; }

        public string Body { get; set; }

        public string ButtonText { get; set; }
    }
}
