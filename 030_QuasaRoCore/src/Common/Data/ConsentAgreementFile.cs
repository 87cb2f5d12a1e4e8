/*
 * Metadata for one file attached to an agreement; explicit JSON names fix each key regardless of
 * any naming strategy.
 */
using System;
using Newtonsoft.Json;

namespace QuasaRo.Core.Common.Data
{
    public class ConsentAgreementFile
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("lastModified")]
        public DateTimeOffset LastModified { get; set; }

        [JsonProperty("completed")]
        public bool Completed { get; set; }

        [JsonProperty("contentType")]
        public string ContentType { get; set; }
    }
}
