// Stand-in for EPiServer.Install.WebServer (EPiServer Deployment Center's view of IIS sites), which no registry serves.
// Sites come from the Microsoft.Web.Administration stand-in's ServerManager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Microsoft.Web.Administration;

namespace EPiServer.Install.WebServer
{
    /// <summary>
    /// One IIS site's root application: its folder, application pool, web.config and deployed assemblies.
    /// </summary>
    public class WebApplication
    {
        private XmlDocument _configuration;

        public WebApplication(string siteName, string appPoolName, string physicalPath, Uri siteUrl)
        {
            SiteName = siteName;
            AppPoolName = appPoolName;
            PhysicalPath = physicalPath;
            SiteUrl = siteUrl;
        }

        public string SiteName { get; private set; }
        public string AppPoolName { get; private set; }
        public string PhysicalPath { get; private set; }
        public Uri SiteUrl { get; private set; }

        /// <summary>The site's web.config, loaded on first use.</summary>
        public XmlDocument Configuration
        {
            get
            {
                if (_configuration == null)
                {
                    _configuration = new XmlDocument();
                    _configuration.Load(Path.Combine(PhysicalPath, "web.config"));
                }
                return _configuration;
            }
        }

        private string AssemblyPath(string assemblyFileName)
        {
            var bin = Path.Combine(PhysicalPath ?? "", "bin");
            if (!Directory.Exists(bin))
            {
                return null;
            }
            return Directory.GetFiles(bin).FirstOrDefault(f => string.Equals(Path.GetFileName(f), assemblyFileName, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsSiteWithAssembly(string assemblyFileName)
        {
            return AssemblyPath(assemblyFileName) != null;
        }

        /// <summary>Version of the assembly in the site's bin folder, or null when it is not there.</summary>
        public Version GetDeployedAssemblyVersion(string assemblyFileName)
        {
            var path = AssemblyPath(assemblyFileName);
            return path == null ? null : AssemblyName.GetAssemblyName(path).Version;
        }

        public bool IsInVersionRange(string assemblyFileName, VersionRange range)
        {
            return range.Contains(GetDeployedAssemblyVersion(assemblyFileName));
        }

        public override string ToString()
        {
            return SiteName;
        }
    }

    public class IIS
    {
        private readonly InstallationManager _installationManager;

        public IIS(InstallationManager installationManager)
        {
            _installationManager = installationManager;
        }

        /// <summary>Every site with a root application, its URL from the first binding.</summary>
        public IEnumerable<WebApplication> Sites
        {
            get
            {
                var list = new List<WebApplication>();
                foreach (var site in new ServerManager().Sites)
                {
                    if (site.PhysicalPath == null)
                    {
                        _installationManager.WriteProgress(ProgressType.Verbose, "Site without root application: " + site.Name);
                        continue;
                    }
                    var binding = site.Bindings.FirstOrDefault();
                    Uri url = null;
                    if (binding != null)
                    {
                        var host = string.IsNullOrEmpty(binding.Host) ? "localhost" : binding.Host;
                        url = new UriBuilder(binding.Protocol, host, binding.Port).Uri;
                    }
                    list.Add(new WebApplication(site.Name, site.ApplicationPoolName, site.PhysicalPath, url));
                }
                return list;
            }
        }
    }
}
