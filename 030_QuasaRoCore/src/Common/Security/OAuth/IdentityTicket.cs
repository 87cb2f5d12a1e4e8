/*
 * Serializes an identity ticket's claims and role flag to JSON and back, omitting null and default
 * values, so a false ShouldPopulateRoles or null Claims is left out of the text.
 */
using System.Collections.Generic;
using QuasaRo.Core.Common.Data;
using Newtonsoft.Json;

namespace QuasaRo.Core.Common.Security.OAuth
{
    public class IdentityTicket
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings()
        {
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore
        };

        public bool ShouldPopulateRoles { get; set; }
        public IList<ClaimInfo> Claims { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Settings);
        }

        public static IdentityTicket Parse(string json)
        {
            // Blank or whitespace input returns null rather than an empty ticket.
            if (string.IsNullOrWhiteSpace(json))
                return null;

            return JsonConvert.DeserializeObject<IdentityTicket>(json, Settings);
        }
    }

    public static class IdentityTicketExtensions
    {
        public static string GetUserIdentifier(this IdentityTicket it)
        {
            // Tries Name, then NameIdentifier, then Upn; the first non-null value wins, so a
            // ticket holding only a Upn claim returns that value.
            var name =
                it.Claims.GetValue(System.Security.Claims.ClaimTypes.Name) ??
                it.Claims.GetValue(System.Security.Claims.ClaimTypes.NameIdentifier) ??
                it.Claims.GetValue(System.Security.Claims.ClaimTypes.Upn);
            if (name == null)
                throw new QuasaRoCoreException("IdentityTicket does not contain any known user identifier claim");
            return name;
        }
    }
}
