/*
 * Holds the ADFS realm and metadata settings and converts them to and from a semicolon-separated
 * key=value connection string. ToString writes only the non-blank fields, and Parse reads them
 * back through SecurityManagerConnectionStringBuilder.
 */
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Web.Security;

namespace QuasaRo.UI.Mvc.Areas.Setup.Models
{
    public class AdfsConnectionModel
    {
        public string Realm { get; set; }
        public string Metadata { get; set; }

        public override string ToString()
        {
            var toBuild = new Dictionary<string, string>();
            if (!string.IsNullOrWhiteSpace(Realm))
            {
                toBuild.Add("wtrealm", Realm);
            }
            if (!string.IsNullOrWhiteSpace(Metadata))
            {
                toBuild.Add("Metadata", Metadata);
            }

            if (toBuild.Count == 0)
                return string.Empty;
            // Joins the pairs with ';'; e.g. Realm "r" and Metadata "m" give
            // "wtrealm=r;Metadata=m". Aggregate throws on an empty sequence, so the empty case is
            // returned first.
            return toBuild.Select(x => $"{x.Key}={x.Value}").Aggregate((a,b) => $"{a};{b}");
        }

        public static AdfsConnectionModel Parse(string connectionString)
        {
            var csb = new SecurityManagerConnectionStringBuilder(connectionString);
            return new AdfsConnectionModel
            {
                Metadata = csb["Metadata"],
                Realm = csb["Wtrealm"]
            };
        }
    }
}
