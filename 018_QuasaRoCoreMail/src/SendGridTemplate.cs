/*
 * Carries the dynamic data for the consent template; the JsonProperty attributes fix the
 * snake_case JSON keys, e.g. Heading serializes as consent_heading, so renaming a C# property
 * leaves the payload unchanged.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace QuasaRo.Core.Mail
{
    [DataContract]
    public class SendGridTemplate
    {
        [DataMember]
        [JsonProperty(PropertyName = "subject")]
        public string Subject { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "consent_heading")]
        public string Heading { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "consent_button_text")]
        public string ButtonText { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "consent_button_link")]
        public string ButtonLink { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "consent_body")]
        public string MessageText { get; set; }
    }
}
