/*
 * JSON model holding two service bus connection strings, under keys inriverServiceBus and
 * quasaroServiceBus.
 */
using Newtonsoft.Json;

namespace QuasaRo.InRiverPlugin.Common.Models
{
    public class QuasaRoConnectionStrings
    {
        [JsonProperty(PropertyName = "inriverServiceBus")]
        public string InriverSb { get; set; }

        [JsonProperty(PropertyName = "quasaroServiceBus")]
        public string QuasaroSb { get; set; }
    }
}
