/*
 * Sets up the Windows Server platform. It registers file-system implementations of upload, zip
 * download and blob storage, plus the default configuration, in the StructureMap container. It
 * also initializes the provider from its configuration attributes and fails on any that remain
 * unconsumed.
 */
using System;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Globalization;
using QuasaRo.Abstractions;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Platform;
using StructureMap;

namespace QuasaRo.Core.Windows
{
    public class WindowsServerPlatformProvider : CommonServerPlatformProvider
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(WindowsServerPlatformProvider));

        public override void ConfigureDependencyContainer(IContainer container)
        {
            Log.Debug("ConfigureDependencyContainer");
            container.Configure(ce =>
            {
                // Each service is registered with one pre-built instance, so every resolution gets
                // that same object, including the cached upload folder path in UploadWindows.
                ce.For<IUpload>().Use<UploadWindows>(new UploadWindows());
                ce.For<IZipDownload>().Use<ZipDownloadWindows>(new ZipDownloadWindows());
                ce.For<IConfiguration>().Use<DefaultConfiguration>(new DefaultConfiguration());
                ce.For<IBlobStorage>().Use<WindowsBlobStorage>(new WindowsBlobStorage());
            });
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            // The name and description defaults are filled in before the base call, so the base
            // always receives non-empty values.
            if (string.IsNullOrEmpty(name))
            {
                name = "WindowsServerPlatformProvider";
            }

            if (string.IsNullOrEmpty(config["description"]))
            {
                config["description"] = "Windows Server Platform Provider";
            }

            base.Initialize(name, config);

            // Anything still left in config after base initialization is treated as unrecognized,
            // and initialization fails with ProviderException.
            if (config.Count > 0)
            {
                throw new ProviderException(string.Format(CultureInfo.InvariantCulture, "Unrecognized attribute: '{0}'.", config[0] ?? "(empty)"));
            }
        }

    }
}
