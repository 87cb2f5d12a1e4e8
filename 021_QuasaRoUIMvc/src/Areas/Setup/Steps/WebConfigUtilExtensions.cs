/*
 * Recognizes provider types in the web configuration by matching their type strings, and finds
 * provider entries by name. MatchesType does the core work: it builds a case-insensitive pattern
 * from a type name and an assembly name, and the Is*Provider helpers feed it fixed names. The
 * Is*Selectable methods ask whether any provider in a section matches. IsPlatformAzure tests only
 * the default server platform provider. SaveConnectionString edits connection strings in memory
 * for a later Save.
 */
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Lib.Reflection;
using System;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuasaRo.UI.Mvc.Areas.Setup.Steps
{
    public static class WebConfigUtilExtensions
    {
        internal static bool MatchesType(string type, string expectedType, string expectedAssembly)
        {
            var pattern = @"^\s*" + Regex.Escape(expectedType) + @"\s*,\s*" + Regex.Escape(expectedAssembly) + @"\b";
            return Regex.IsMatch(type, pattern, RegexOptions.IgnoreCase);
        }

        internal static bool IsSqlMembershipProvider(string type)
        {
            return MatchesType(type, "System.Web.Security.SqlMembershipProvider", "System.Web");
        }

        internal static bool IsDefaultMembershipProvider(this string type)
        {
            return MatchesType(type, "System.Web.Providers.DefaultMembershipProvider", "System.Web.Providers");
        }

        internal static bool IsDefaultRoleProvider(this string type)
        {
            return MatchesType(type, "System.Web.Providers.DefaultRoleProvider", "System.Web.Providers");
        }

        private static bool IsSqlRoleProvider(string type)
        {
            return MatchesType(type, "System.Web.Security.SqlRoleProvider", "System.Web");
        }

        /// <summary>
        /// True when at least one registered membership provider, not only the default one, is the
        /// SQL membership type.
        /// </summary>
        public static bool IsSqlMembershipSelectable(this WebConfigUtil config)
        {
            return config
                   .Membership
                   .Providers
                   .Cast<ProviderSettings>()
                   .Any(provider => IsSqlMembershipProvider(provider.Type));
        }

        internal static bool MatchesType(string typeName, Type type)
        {
            // A null on either side gives no match instead of an exception.
            if (typeName == null) return false;
            if (type == null) return false;
            // The first comma-separated part of the name is used as the type and the second as the
            // assembly, both trimmed, before the string overload does the match.
            var nameParts = type.AssemblyUnqualifiedName().Split(',');
            return MatchesType(typeName, nameParts[0].Trim(), nameParts[1].Trim());
        }


        public static bool IsDefaultMembershipSelectable(this WebConfigUtil config)
        {

            return config
                   .Membership
                   .Providers
                   .Cast<ProviderSettings>()
                   .Any(provider => IsDefaultMembershipProvider(provider.Type));
        }

        public static bool IsSqlRoleManagerSelectable(this WebConfigUtil config)
        {
            return config
                   .RoleManager.Providers
                   .Cast<ProviderSettings>()
                   .Any(provider => IsSqlRoleProvider(provider.Type));
        }

        public static bool IsDefaultRoleManagerSelectable(this WebConfigUtil config)
        {
            return config
                .RoleManager.Providers
                .Cast<ProviderSettings>()
                .Any(provider => IsDefaultRoleProvider(provider.Type));
        }

        internal static bool IsPlatformAzure(this WebConfigUtil config)
        {
            var serverPlatformService = config
                .ServerPlatformService.Providers[config.ServerPlatformService.DefaultProvider];

            // When no entry has the default provider's name, the answer is false.
            if (serverPlatformService == null)
            {
                return false;
            }

            return MatchesType(serverPlatformService.Type, "QuasaRo.Core.Azure.AzureServerPlatformProvider", "QuasaRo.Core.Azure");
        }

        /// <summary>
        /// Get the 'serverPlatformService' configuration element by name.
        /// </summary>
        public static ProviderSettings GetServerPlatformService(this WebConfigUtil config, string name)
        {
            // string.Equals compares ordinally and case-sensitively, so the name must match
            // exactly. The first match wins, and null is returned when nothing matches.
            return config
                   .ServerPlatformService
                   .Providers
                   .Cast<ProviderSettings>()
                   .FirstOrDefault(p => string.Equals(p.Name, name));
        }

        /// <summary>
        /// Get the object cache provider configuration element by name.
        /// </summary>
        public static ProviderSettings GetObjectCacheProvider(this WebConfigUtil config, string name)
        {
            var common = config.QuasaRoCommon;
            // A missing common section returns null here instead of failing when ObjectCache is
            // read.
            if (common == null)
            {
                return null;
            }
            return common
                   .ObjectCache
                   .Providers
                   .Cast<ProviderSettings>()
                   .FirstOrDefault(p => string.Equals(p.Name, name));
        }

        /// <summary>
        /// Returns true when it added or changed anything, so the caller can decide whether to call
        /// Save; this method never writes the file itself. Comparisons are ordinal. For example, an
        /// entry with the same connection string but a different provider name is updated and
        /// returns true, while identical values return false.
        /// </summary>
        public static bool SaveConnectionString(this WebConfigUtil config, string connectionStringName, string connectionString, string providerName = null)
        {
            var connectionStringConfig = config.ConnectionStrings.ConnectionStrings[connectionStringName];
            var changed = false;
            if (connectionStringConfig == null)
            {
                var newConnetionStringSettings = new ConnectionStringSettings()
                {
                    Name = connectionStringName,
                    ConnectionString = connectionString,
                    ProviderName = providerName
                };
                config.ConnectionStrings.ConnectionStrings.Add(newConnetionStringSettings);
                changed = true;
            }
            else
            {

                if (!string.Equals(connectionStringConfig.ConnectionString, connectionString))
                {
                    connectionStringConfig.ConnectionString = connectionString;
                    changed = true;
                }

                if (!string.Equals(connectionStringConfig.ProviderName, providerName))
                {
                    connectionStringConfig.ProviderName = providerName;
                    changed = true;
                }

            }

            return changed;
        }
    }
}
