/*
 * Holds the Microsoft Entra ID connection settings and turns them into, and back from, a
 * semicolon-separated key=value string. ToString adds only the non-blank fields, in a fixed order.
 * Parse reads each key back through SecurityManagerConnectionStringBuilder.
 */
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Web.Security;

namespace QuasaRo.UI.Mvc.Areas.Setup.Models
{
    public class MicrosoftEntraIdConnectionModel
    {
        public string Tenant { get; set; }
        public string Realm { get; set; }
        public string ClientId { get; set; }
        public string AppKey { get; set; }
        public string IdentityPrefix { get; set; }

        public override string ToString()
        {
            var toBuild = new Dictionary<string, string>();
            if (!string.IsNullOrWhiteSpace(Tenant))
            {
                toBuild.Add("Tenant", Tenant);
            }
            if (!string.IsNullOrWhiteSpace(Realm))
            {
                // Realm is stored under the Wtrealm key, which is also the key Parse reads it
                // from.
                toBuild.Add("Wtrealm", Realm);
            }
            if (!string.IsNullOrWhiteSpace(AppKey))
            {
                toBuild.Add("AppKey", AppKey);
            }
            if (!string.IsNullOrWhiteSpace(ClientId))
            {
                toBuild.Add("ClientId", ClientId);
            }
            if (!string.IsNullOrWhiteSpace(IdentityPrefix))
            {
                toBuild.Add("IdentityPrefix", IdentityPrefix);
            }

            if (toBuild.Count == 0)
                return string.Empty;
            // E.g. with only Tenant "t" and ClientId "c" set, the result is "Tenant=t;ClientId=c".
            // With nothing set, the check above returns an empty string, because Aggregate throws
            // on an empty sequence.
            return toBuild.Select(x => $"{x.Key}={x.Value}").Aggregate((a, b) => $"{a};{b}");
        }

        public static MicrosoftEntraIdConnectionModel Parse(string connectionString)
        {
            var csb = new SecurityManagerConnectionStringBuilder(connectionString);
            return new MicrosoftEntraIdConnectionModel
            {
                Tenant = csb["Tenant"],
                AppKey = csb["AppKey"],
                ClientId = csb["ClientId"],
                Realm = csb["Wtrealm"],
                IdentityPrefix = csb["IdentityPrefix"]
            };
        }
    }
}
