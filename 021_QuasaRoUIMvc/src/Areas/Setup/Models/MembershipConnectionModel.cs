using System.Collections.Generic;
using System.Linq;
using QuasaRo.Web.Security;

namespace QuasaRo.UI.Mvc.Areas.Setup.Models
{
    /// <summary>
    /// The membership security manager's connection string as form fields; its one setting is
    /// whether visitors may register an account (EnableRegisterUser).
    /// </summary>
    public class MembershipConnectionModel
    {
        public bool EnableRegisterUser { get; set; }

        /// <summary>
        /// "EnableRegisterUser=true" when registering is enabled, else an empty string.
        /// </summary>
        public override string ToString()
        {
            var toBuild = new Dictionary<string, string>();
            if (EnableRegisterUser)
            {
                toBuild.Add("EnableRegisterUser", "true");
            }

            if (toBuild.Count == 0)
                return string.Empty;
            return toBuild.Select(x => $"{x.Key}={x.Value}").Aggregate((a, b) => $"{a};{b}");
        }

        public static MembershipConnectionModel Parse(string connectionString)
        {
            var csb = new SecurityManagerConnectionStringBuilder(connectionString);
            return new MembershipConnectionModel
            {
                EnableRegisterUser = csb.GetAsBool("EnableRegisterUser")
            };
        }
    }
}
