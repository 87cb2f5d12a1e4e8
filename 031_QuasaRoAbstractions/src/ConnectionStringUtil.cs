/*
 * Resolves connection strings by name from environment variables and the configuration file's
 * connectionStrings section, preferring entries scoped to the current machine. Each name is tried
 * first with a lowercase host-name prefix and then bare. For each form, the three environment
 * prefixes are tried before the configuration file. GetConnectionStringNames lists names from both
 * sources, using StripEnvironmentPrefix to turn variable names back into connection string names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using QuasaRo.Common.Lib.Collections.Generic;

namespace QuasaRo.Abstractions
{
    public static class ConnectionStringUtil
    {
        public const string AzureSqlDatabaseEnvironmentPrefix = "SQLAZURECONNSTR_";
        internal const string AzureSqlServerEnvironmentPrefix = "SQLCONNSTR_";
        internal const string AzureCustomConnectionEnvironmentPrefix = "CUSTOMCONNSTR_";
        /// <summary>
        /// Lookup order of the environment prefixes; the first variable with a non-blank value
        /// wins.
        /// </summary>
        internal static readonly string[] EnvironmentPrefixes = new[]
        {
            AzureSqlDatabaseEnvironmentPrefix, AzureSqlServerEnvironmentPrefix, AzureCustomConnectionEnvironmentPrefix
        };

        private static string _hostPrefix;

        /// <summary>
        /// Lowercased machine name plus an underscore, computed on first use and then reused for
        /// the life of the process.
        /// </summary>
        internal static string HostPrefix
        {
            get
            {
                if (_hostPrefix == null)
                {
                    _hostPrefix = Dns.GetHostName().ToLower() + "_";
                }

                return _hostPrefix;
            }
        }

        /// <summary>
        ///     Get connectionstring from ConnectionStrings or from environment variable
        /// </summary>
        /// <param name="connectionStringName"></param>
        /// <returns>Connection string. Or null if no ConnectionString was found.</returns>
        public static string GetConnectionString(string connectionStringName)
        {
            // For a machine named WEB01 and the name Database, the order is
            // SQLAZURECONNSTR_web01_Database, SQLCONNSTR_web01_Database,
            // CUSTOMCONNSTR_web01_Database, then the config entry web01_Database. After those, the
            // same four are tried for plain Database.
            foreach (var possibleName in new[] { HostPrefix + connectionStringName, connectionStringName })
            {
                foreach (var environmentPrefix in EnvironmentPrefixes)
                {
                    var env = Environment.GetEnvironmentVariable(environmentPrefix + possibleName);
                    // Empty or whitespace-only variables count as absent, so lookup moves on to
                    // the next candidate.
                    if (!string.IsNullOrWhiteSpace(env))
                    {
                        return env;
                    }
                }

                // Configuration names match ignoring case under the current culture; the first
                // match wins.
                var configElement = ConfigurationManager.ConnectionStrings.Cast<ConnectionStringSettings>()
                    .FirstOrDefault(c => string.Equals(c.Name, possibleName, StringComparison.CurrentCultureIgnoreCase));

                if (configElement != null)
                {
                    return configElement.ConnectionString;
                }
            }
            // Reached only when no candidate matched in either source.
            return null;
        }

        /// <summary>
        /// Configuration names come first, filtered by predicate when one is given; a null
        /// predicate keeps every entry.
        /// </summary>
        public static IList<string> GetConnectionStringNames(Func<ConnectionStringSettings, bool> predicate = null, Func<string, bool> environmentPredicate = null)
        {
            var settings = ConfigurationManager.ConnectionStrings.Cast<ConnectionStringSettings>().Where(c => predicate == null || predicate(c))
                .Select(c => c.Name)
                .ToList();

            var unique = new UniqueList<string>();
            unique.AddRange(settings);
            // environmentPredicate sees the full variable name, prefix included. Variables without
            // one of the three prefixes are dropped, and host-prefixed names keep their host
            // prefix after stripping.
            unique.AddRange(Environment.GetEnvironmentVariables().Keys.Cast<string>().Where(c => environmentPredicate == null || environmentPredicate(c))
                .Select(StripEnvironmentPrefix)
                .Where(s => s != null));

            return unique;
        }

        /// <summary>
        /// Returns the part after a known prefix, or null when the input is null or has no known
        /// prefix. For example, SQLCONNSTR_Database gives Database and PATH gives null.
        /// </summary>
        private static string StripEnvironmentPrefix(string connectionStringName)
        {
            if (connectionStringName == null)
            {
                return null;
            }
            if (connectionStringName.StartsWith(AzureSqlDatabaseEnvironmentPrefix))
            {
                return connectionStringName.Substring(AzureSqlDatabaseEnvironmentPrefix.Length);
            }

            if (connectionStringName.StartsWith(AzureSqlServerEnvironmentPrefix))
            {
                return connectionStringName.Substring(AzureSqlServerEnvironmentPrefix.Length);
            }

            if (connectionStringName.StartsWith(AzureCustomConnectionEnvironmentPrefix))
            {
                return connectionStringName.Substring(AzureCustomConnectionEnvironmentPrefix.Length);
            }

            return null;
        }
    }
}
