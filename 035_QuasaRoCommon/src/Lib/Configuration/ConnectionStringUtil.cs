/*
 * Picks which configured connection string name to use for a data context, preferring an entry
 * named for the current machine. The lookup first tries the host-specific name, then the bare
 * context name, and returns the matching entry's own name rather than its connection string.
 */
namespace QuasaRo.Common.Lib.Configuration
{
    using System;
    using System.Configuration;
    using System.Linq;
    using System.Net;

    public static class ConnectionStringUtil
    {
        public static string FindConnectionNameForContextAndHost(string contextName)
        {
            var hostName = Dns.GetHostName().ToLower();
            // For host "Build01" and context "Orders" this gives "build01_Orders". The comparison
            // below ignores case, so the lowercasing does not affect matching.
            var hostSpecificName = hostName + "_" + contextName;
            var connectionStringSetting = ConfigurationManager.ConnectionStrings.Cast<ConnectionStringSettings>().Where(
                    c => string.Equals(c.Name, hostSpecificName, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
            if (connectionStringSetting != null)
            {
                return connectionStringSetting.Name;
            }

            connectionStringSetting = ConfigurationManager.ConnectionStrings.Cast<ConnectionStringSettings>().Where(
                c => string.Equals(c.Name, contextName, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
            if (connectionStringSetting != null)
            {
                return connectionStringSetting.Name;
            }

            // Reached when neither name exists in the connection strings section, so callers must
            // handle null.
            return null;
        }
    }
}
