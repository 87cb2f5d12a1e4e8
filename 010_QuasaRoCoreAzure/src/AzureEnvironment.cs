/*
 * Exposes environment variables of the hosting Azure App Service as typed static properties. Each
 * property reads its variable again on every access, so nothing is cached.
 */
using System;
using QuasaRo.Common.Lib;

namespace QuasaRo.Core.Azure
{
    /// <summary>
    /// Most values are returned as raw strings, null when the variable is unset. Only
    /// NumberOfProcessors, WebsiteAlwaysOnEnabled, WebsiteLocalcacheEnabled and
    /// WebsocketConcurrentRequestLimit are converted. AppData reads the variable APPDATA, which is
    /// the upper-cased property name.
    /// </summary>
    public static class AzureEnvironment
    {
        // ReSharper disable InconsistentNaming
        public static string AppData => Environment.GetEnvironmentVariable(nameof(AppData).ToUpper());
        /// <summary>
        /// Converted with ConvertToInt, so the result for a missing or non-numeric value depends on
        /// that helper rather than on this class.
        /// </summary>
        public static int NumberOfProcessors => Environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS").ConvertToInt();
        public static string ProcessorArchitecture => Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
        public static string ProcessorIdentifier => Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
        public static string ProcessorLevel => Environment.GetEnvironmentVariable("PROCESSOR_LEVEL");
        public static string ProcessorRevision => Environment.GetEnvironmentVariable("PROCESSOR_REVISION");
        /// <summary>
        /// Reads WEBSITE_SCM_ALWAYS_ON_ENABLED, not a variable named after the property, and
        /// converts it with ConvertToBool.
        /// </summary>
        public static bool WebsiteAlwaysOnEnabled => Environment.GetEnvironmentVariable("WEBSITE_SCM_ALWAYS_ON_ENABLED").ConvertToBool();
        public static string WebsiteAuthEnabled => Environment.GetEnvironmentVariable("WEBSITE_AUTH_ENABLED");
        public static string WebsiteComputeMode => Environment.GetEnvironmentVariable("WEBSITE_COMPUTE_MODE");
        public static string WebsiteHostname => Environment.GetEnvironmentVariable("WEBSITE_HOSTNAME");
        public static string WebsiteHttploggingEnabled => Environment.GetEnvironmentVariable("WEBSITE_HTTPLOGGING_ENABLED");
        public static string WebsiteIISSiteName => Environment.GetEnvironmentVariable("WEBSITE_IIS_SITE_NAME");
        public static string WebsiteInstanceId => Environment.GetEnvironmentVariable("WEBSITE_INSTANCE_ID");
        public static bool WebsiteLocalcacheEnabled => Environment.GetEnvironmentVariable("WEBSITE_LOCALCACHE_ENABLED").ConvertToBool();
        public static string WebsiteNodeDefaultVersion => Environment.GetEnvironmentVariable("WEBSITE_NODE_DEFAULT_VERSION");
        public static string WebsiteOwnerName => Environment.GetEnvironmentVariable("WEBSITE_OWNER_NAME");
        public static string WebsiteScmSeparateStatus => Environment.GetEnvironmentVariable("WEBSITE_SCM_SEPARATE_STATUS");
        public static string WebsiteSiteName => Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME");
        public static string WebsiteSku => Environment.GetEnvironmentVariable("WEBSITE_SKU");
        public static string WebsiteVolumeType => Environment.GetEnvironmentVariable("WEBSITE_VOLUME_TYPE");
        public static int WebsocketConcurrentRequestLimit => Environment.GetEnvironmentVariable("WEBSOCKET_CONCURRENT_REQUEST_LIMIT").ConvertToInt();
    }
}
