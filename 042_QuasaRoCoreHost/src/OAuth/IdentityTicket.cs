/*
 * Converts an identity ticket to and from JSON text with Json.NET; ToString writes it and Parse
 * reads it back, both using the same shared settings.
 */
using Newtonsoft.Json;

namespace QuasaRo.Core.Host.OAuth
{
    public class IdentityTicket
    {
        public string Username { get; set; }
        public string[] Roles { get; set; }
        public bool ShouldPopulateRoles { get; set; }
        public string ImpersonatingClient { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Settings);
        }

        public static IdentityTicket Parse(string json)
        {
            return JsonConvert.DeserializeObject<IdentityTicket>(json, Settings);
        }

        /// <summary>
        /// Null properties are left out when writing, so a ticket without Roles produces no Roles
        /// key, and Parse then leaves Roles null.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
    }
}
