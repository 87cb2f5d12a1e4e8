/*
 * Configures the Azure hosting platform. ConfigureDependencyContainer registers Azure
 * implementations of upload, configuration, zip download and blob storage as single pre-built
 * instances. Then, when the APPDATA folder exists, it picks local content cache defaults from the
 * App Service tier, and errors there are logged and not rethrown. Initialize fills in a default
 * name and description, hands config to the base class and rejects anything left over.
 */
using System;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Globalization;
using System.IO;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.Platform;
using StructureMap;

namespace QuasaRo.Core.Azure
{
    public class AzureServerPlatformProvider : CommonServerPlatformProvider
    {
        public override void ConfigureDependencyContainer(IContainer container)
        {
            Log.Debug(nameof(ConfigureDependencyContainer));

            container.Configure(ce =>
            {
                // Each Use call receives an instance created here, so one object serves every
                // resolution of that interface.
                ce.For<IUpload>().Use(new UploadAzure());
                
                ce.For<IConfiguration>().Use(new DefaultConfiguration());
                ce.For<IZipDownload>().Use(new AzureZipDownload());
                ce.For<IBlobStorage>().Use(new AzureBlobStorage());

            });

            try
            {
                // www root folder on Azure is local and only for this node
                if (AzureEnvironment.AppData != null && Directory.Exists(AzureEnvironment.AppData))
                {
                    var localCacheFolder = Path.Combine(AzureEnvironment.AppData, "azureCache");

                    // WEBSITE_SKU decides the size limit: free and shared get 300Mb, and the other
                    // listed tiers get 3Gb. An unlisted tier such as dynamic logs a warning and
                    // also gets 3Gb. If WEBSITE_SKU is unset, ToLower throws and the catch below
                    // logs it, leaving the defaults unset.
                    switch (AzureEnvironment.WebsiteSku.ToLower())
                    {
                        case "free":
                        case "shared":
                            SetLocalCacheDefaults(localCacheFolder, cacheSizeLimit: StringConverterUtil.ParseByteString("300Mb", null));
                            break;
                        case "basic":
                        case "standard":
                        case "premium":
                            SetLocalCacheDefaults(localCacheFolder, cacheSizeLimit: StringConverterUtil.ParseByteString("3Gb", null));
                            break;
                        case "premiumv2":
                        case "premiumv3":
                            SetLocalCacheDefaults(localCacheFolder, cacheSizeLimit: StringConverterUtil.ParseByteString("3Gb", null));
                            break;
                        default:
                            Log.Warn($"Native support for AzureCache on tier {AzureEnvironment.WebsiteSku} is not defined. Falling back on default values");
                            SetLocalCacheDefaults(localCacheFolder, cacheSizeLimit: StringConverterUtil.ParseByteString("3Gb", null));
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to setup Local Cache", ex);
            }
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            if (string.IsNullOrEmpty(name))
                name = "AzureServerPlatformProvider";

            // Removing before adding keeps a single description value, since
            // NameValueCollection.Add would otherwise append to the empty one.
            if (String.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", "Azure Server Platform Provider");
            }

            // Initialize the abstract base class.
            base.Initialize(name, config);

            // Any attribute still in config after base initialization is treated as unrecognized
            // and fails the setup.
            if (config.Count > 0)
            {
                string attribUnrecognized = config[0];
                throw new ProviderException(String.Format(CultureInfo.InvariantCulture, "Unrecognized attribute: '{0}'.", attribUnrecognized ?? "(empty)"));
            }
        }

        private void SetLocalCacheDefaults(string path, long cacheSizeLimit)
        {
            Log.Debug($"Setting Azure Local cache defaults {path} {cacheSizeLimit}");

            // Only fills in settings left unconfigured, a null folder or a zero size limit, so
            // explicit configuration wins.
            if (ApplicationSettings.Instance.AzureLocalCacheFolder == null)
            {
                ApplicationSettings.Instance.AzureLocalCacheFolder = path;
            }

            if (ApplicationSettings.Instance.AzureLocalCacheSizeLimit == 0L)
            {
                ApplicationSettings.Instance.AzureLocalCacheSizeLimit = cacheSizeLimit;
            }

            // Clearing the instance drops any cache object created before these defaults were set.
            LocalContentCache.Instance = null;
        }
    }
}
