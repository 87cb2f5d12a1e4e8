/*
 * Describes one web application found on the machine and the QuasaRo parts installed for it. The
 * constructor reads the core address from the site's client config and searches the installed core
 * services for one whose host config base URL matches, recording that service and its folder.
 * SetQuasaRoVersion then reads the file versions of the core service and of the UI assembly.
 * Version, PartialInstallation and MixedInstallation are all derived from those two versions,
 * which stay null until SetQuasaRoVersion runs or a subclass sets them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using EPiServer.Install.WebServer;
using QuasaRo.Installation.Common;

namespace QuasaRo.Installation.Full
{
    public class IvSiteInfo : VersionedItem
    {
        public ServiceController CoreService { get; private set; }
        public string ServiceUrl { get; private set; }
        public string CorePath { get; private set; }

        public Version CoreVersion { get; internal set; }
        public Version UiVersion { get; internal set; }

        public override Version Version
        {
            get
            {
                // Returns the higher of the two versions, because the default comparer sorts null
                // lowest. For example, Core 2.1 with UI null gives 2.1, and Core 2.0 with UI 2.1
                // gives 2.1.
                var versions = new[] { CoreVersion, UiVersion }.ToList();
                if (versions.All(version => version == null))
                    return null;
                versions.Sort((version, version1) => Comparer<Version>.Default.Compare(version, version1));
                versions.Reverse();
                return versions[0];
            }
        }

        public bool PartialInstallation
        {
            get
            {
                // True only when exactly one of the two versions is missing.
                var versions = new[] { CoreVersion, UiVersion }.ToList();
                if (versions.All(version => version == null))
                    return false;
                return versions.Contains(null);
            }
        }

        public bool MixedInstallation
        {
            get
            {
                // True when one version is missing or both exist but differ. For example, 2.0 and
                // 2.0 give false, while 2.0 and 2.1 give true.
                var versions = new[] { CoreVersion, UiVersion }.ToList();
                if (versions.All(version => version == null))
                    return false;
                if (versions.Contains(null))
                    return true;
                if (versions.All(version => version.Equals(CoreVersion)))
                    return false;
                return true;
            }
        }

        internal IvSiteInfo()
        {
            // Needed in subclass
        }

        public IvSiteInfo(WebApplication app)
        {
            var installationHelper = new InstallationHelper();
            // The application is kept in Item, and SetQuasaRoVersion casts it back to
            // WebApplication.
            Item = app;
            // Any failure here is swallowed, leaving ServiceUrl, CoreService and CorePath at
            // whatever values they had reached.
            try
            {
                // read config for service url: QuasaRo.Client.config
                string serviceUrl = installationHelper.GetCoreAddressFromClientConfig(app.PhysicalPath, "QuasaRo.Client.config") ?? "";
                ServiceUrl = serviceUrl.Trim('/');

                // get QuasaRo service for service url
                var core = installationHelper.GetInstalledCoreInstances();
                // Find returns the first matching service or null. CorePath is overwritten for
                // each candidate tried, so when nothing matches it holds the last folder that was
                // read.
                CoreService = core.Find(core1 =>
                {
                    try
                    {
                        CorePath = Path.GetDirectoryName(installationHelper.GetExecutionPathForService(core1));
                        string baseUrl = installationHelper.GetServiceBaseUrlForCore(CorePath, "QuasaRo.Core.Host.exe.config");
                        baseUrl = baseUrl.Trim('/');
                        return baseUrl == ServiceUrl;
                    }
                    catch (Exception)
                    {
                        // A candidate whose path or config cannot be read is treated as a
                        // non-match, and the search continues.
                        return false;
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        public void SetQuasaRoVersion()
        {
            var webApplication = (WebApplication)Item;

            // read dll assembly version info for service tier
            try
            {
                // Any failure, including problems reading the service, leaves CoreVersion null.
                CoreVersion = new InstallationHelper().GetFileVersionForService(CoreService);
            }
            catch (Exception)
            {
                CoreVersion = null;
            }

            // read dll assembly version for client tier
            try
            {
                // The UI is looked up under a fixed root plus the site name, for example
                // C:\QuasaRo\Ui\Default\bin\QuasaRo.UI.Mvc.dll for a site named "Default". A
                // missing file or an unparsable FileVersion leaves UiVersion null.
                string pathToUi = Path.Combine(@"C:\QuasaRo\Ui", webApplication.SiteName);
                var assembly = Path.Combine(pathToUi, @"bin\QuasaRo.UI.Mvc.dll");
                UiVersion = new Version(FileVersionInfo.GetVersionInfo(assembly).FileVersion);
            }
            catch (Exception)
            {
                UiVersion = null;
            }
        }

        public override string ToString()
        {
            if (Version != null)
            {
                // Mixed installations show Name left-aligned in 25 characters with a fixed label;
                // all other cases use the base formatting.
                if (MixedInstallation)
                    return string.Format("{0,-25} (Installed version: Mixed versions)", Name);
                return base.ToString();
            }
            return base.ToString();
        }
    }
}
