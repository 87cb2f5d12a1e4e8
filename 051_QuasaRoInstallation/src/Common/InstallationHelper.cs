/*
 * Locates and prepares the pieces a QuasaRo installation needs on a Windows server: IIS sites that
 * carry EPiServer or identity provider assemblies, IIS application pools, the Windows services
 * named with the "QuasaRo Host Service$" prefix, and settings kept in the core host and client XML
 * config files. The service helpers form a chain: GetInstalledCoreInstances lists the services,
 * GetExecutionPathForService reads each one's executable path from the registry, and
 * GetFileVersionForService and the core config getters work from that location. Machine keys are
 * taken from an existing site or UI web.config, or generated from random bytes, and then handed to
 * the IUiWizard. No state is kept between calls, because each call opens its own ServerManager,
 * IIS view, registry key, WMI searcher or SQL connection.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.XPath;
using EPiServer.Install;
using EPiServer.Install.Common;
using EPiServer.Install.WebServer;
using Microsoft.Web.Administration;
using Microsoft.Win32;
using QuasaRo.Installation.Common.Interface;
using Binding = Microsoft.Web.Administration.Binding;

namespace QuasaRo.Installation.Common
{
    /// <summary>
    /// Instance methods depend only on their arguments and the static UiBasePath, so a fresh
    /// instance can be created wherever it is needed.
    /// </summary>
    public class InstallationHelper
    {
        /// <summary>
        /// EncryptRequest feeds this passphrase and the salt below into Rfc2898DeriveBytes, so
        /// whoever decrypts its output must derive the key from the same pair.
        /// </summary>
        private const string SharedSecret = "SHARED_SECRET_PLACEHOLDER";
        private const string SharedSalt = "SHARED_SALT_PLACEHOLDER";
        /// <summary>
        /// SetupMachineKeys expects one folder per UI site under this root, named after the
        /// EPiServer site, e.g. C:\QuasaRo\Ui\MySite\web.config. The field is static and writable,
        /// so changing it affects every instance.
        /// </summary>
        public static string UiBasePath = @"C:\QuasaRo\Ui";

        public List<WebApplication> GetValidEpiApplications()
        {
            List<WebApplication> retList = new List<WebApplication>();

            IIS iis = new IIS(InstallationManager.Create(Guid.NewGuid()));

            foreach (WebApplication webApplication in iis.Sites.Where(
                o => o.IsSiteWithAssembly("EPiServer.dll")
                    && o.IsInVersionRange("EPiServer.dll", new VersionRange("6.1.379.0", "9.999.999.999"))))
            {
                // Keeps null entries out of the returned list.
                if (webApplication != null)
                    retList.Add(webApplication);
            }
            return retList;
        }

        public WebApplication GetEpiSiteByName(string siteName)
        {
            IIS iis = new IIS(InstallationManager.Create(Guid.NewGuid()));
            var cms8Site = iis.Sites.FirstOrDefault(
                o => o.IsSiteWithAssembly("EPiServer.dll")
                     && o.SiteName == siteName
                     && o.IsInVersionRange("EPiServer.dll", new VersionRange("6.1.379.0", "8.999.999.999")));

            if (cms8Site != null) return cms8Site;

            throw new ApplicationException(string.Format("Cannot find a valid EPiServer site with the name {0}", siteName));
        }

        /// <summary>
        /// Sites hosting the QuasaRo identity provider (QuasaRo.Idp.dll in bin).
        /// </summary>
        public List<WebApplication> GetValidIdpApplications()
        {
            IIS iis = new IIS(InstallationManager.Create(Guid.NewGuid()));
            // Any version of QuasaRo.Idp.dll qualifies, and the result is an empty list when no
            // site has it.
            return iis.Sites.Where(o => o.IsSiteWithAssembly("QuasaRo.Idp.dll")).ToList();
        }

        public Site GetSiteByName(string siteName)
        {
            // Each call opens a new ServerManager, so the returned Site belongs to that manager,
            // and this method offers no way to commit changes made to it.
            ServerManager serverManager = new ServerManager();
            return serverManager.Sites[siteName];
        }

        public ApplicationPool GetIISApplicationPoolByName(string poolName)
        {
            ServerManager serverManager = new ServerManager();
            return serverManager.ApplicationPools[poolName];
        }

        public static string GetAppUserIdentity(ApplicationPool appPool)
        {
            // Picks the account name for the pool's identity. Built-in accounts give the enum
            // name, e.g. "NetworkService". SpecificUser gives the configured user name.
            // ApplicationPoolIdentity builds the virtual account, so pool "Ui" gives "IIS
            // APPPOOL\Ui". Any other identity type throws.
            switch (appPool.ProcessModel.IdentityType)
            {
                case ProcessModelIdentityType.LocalSystem:
                case ProcessModelIdentityType.LocalService:
                case ProcessModelIdentityType.NetworkService:
                    return appPool.ProcessModel.IdentityType.ToString();
                case ProcessModelIdentityType.SpecificUser:
                    return appPool.ProcessModel.UserName;
                case ProcessModelIdentityType.ApplicationPoolIdentity:
                    return $@"IIS APPPOOL\{appPool.Name}";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public static X509Certificate GetSslCert(Site site)
        {
            // Only the first https binding is used and any later ones are never examined. A site
            // with no https binding returns null.
            foreach (Binding binding in site.Bindings)
            {
                if (binding.Protocol.Equals("https", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Searches the local machine store first and falls back to the current user
                    // store.
                    X509Certificate cert = TryFindCert(binding, StoreLocation.LocalMachine) ??
                                           TryFindCert(binding, StoreLocation.CurrentUser);

                    // An https binding whose certificate is in neither store throws instead of
                    // returning null, so callers can tell a missing certificate apart from a site
                    // without https.
                    if (cert == null)
                        throw new NullReferenceException($"Cannot find the certificate for site {site.Name}");

                    return cert;
                }
            }

            return null;
        }

        public bool DoesServiceExist(string serviceName)
        {
            // Matches the whole service name built from the prefix, exactly and with case, e.g.
            // "Prod" looks for "QuasaRo Host Service$Prod".
            ServiceController serviceController =
                ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "QuasaRo Host Service$" + serviceName);
            return (serviceController != null);
        }

        public bool IsPortInUse(string portNumber)
        {
            int portNo;
            if (!int.TryParse(portNumber, out portNo))
                return true;

            Process proc = new Process
            {
                StartInfo =
                {
                    FileName = $@"{Environment.SystemDirectory}\netsh.exe",
                    Arguments = $"http show urlacl https://+:{portNo}/",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                }
            };

            proc.Start();

            // Reads the output to its end, which blocks until netsh closes its standard output.
            string result = proc.StandardOutput.ReadToEnd();

            // The port counts as taken when the text "Reserved URL" appears in the netsh output.
            if (result.Contains("Reserved URL"))
                return true;

            return false;
        }

        /// <summary>
        /// Returns true when it creates the pool. Returns false when a pool of that name already
        /// has the integrated pipeline, runtime v4.0 and a loaded user profile. Throws when the
        /// pool exists with any other settings.
        /// </summary>
        public bool CreateAppPool(string appPoolName)
        {
            ServerManager serverManager = new ServerManager();
            ApplicationPool pool = serverManager.ApplicationPools[appPoolName];
            if (pool != null)
            {
                if (((pool.ManagedPipelineMode == ManagedPipelineMode.Integrated) && (pool.ManagedRuntimeVersion == "v4.0")) && (pool.ProcessModel.LoadUserProfile))
                    return false;

                throw new ApplicationException($"The application pool '{appPoolName}' already exists");
            }
            // New pools get exactly the three settings tested above, so a second call with the
            // same name returns false instead of throwing.
            pool = serverManager.ApplicationPools.CreateElement();
            pool.Name = appPoolName;
            pool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
            pool.ManagedRuntimeVersion = "v4.0";
            pool.ProcessModel.LoadUserProfile = true;
            serverManager.ApplicationPools.Add(pool);
            serverManager.CommitChanges();

            return true;
        }

        /// <summary>
        /// Reports the outcome as a string instead of throwing. It gives "OK" also when no pool of
        /// that name existed, and "ERROR: " followed by the exception message on failure.
        /// </summary>
        public string RemoveAppPool(string appPoolName)
        {
            try
            {
                ServerManager serverManager = new ServerManager();
                ApplicationPool pool = serverManager.ApplicationPools[appPoolName];
                if (pool != null)
                {
                    pool.Delete();
                    serverManager.CommitChanges();
                }

                return "OK";
            }
            catch (Exception ex)
            {
                return string.Format("ERROR: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Adds to the XML merge document a section that removes every module the site's current
        /// web.config adds under system.webServer/modules. Example: a web.config adding modules A
        /// and B gives the merge root a new system.webServer/modules element holding remove
        /// name="A" and remove name="B".
        /// </summary>
        public string UpdateWebConfigConfigurationWithRemoveModules(string xmlMergeDocument, string physicalPath)
        {
            XDocument merge;
            XDocument web;
            try
            {
                merge = XDocument.Parse(xmlMergeDocument);
                web = XDocument.Load(Path.Combine(physicalPath, "web.config"));
                var systemWebserver = web.Descendants("system.webServer")
                                          .FirstOrDefault();

                // A web.config without a system.webServer element leaves the input string
                // unchanged.
                if (systemWebserver == null)
                    return xmlMergeDocument;

                var modules = systemWebserver.Element("modules");
                if (modules != null)
                {
                    // add elements without a name attribute map to null and are filtered out
                    // below.
                    var moduleNames = modules.Elements("add").Select(o =>
                    {
                        XAttribute xa = o.Attribute("name");
                        if (xa == null) return null;

                        return xa.Value;
                    });

                    var removeEltList = moduleNames.Where(o => !string.IsNullOrEmpty(o))
                                                .Select(o =>
                                                        {
                                                            XElement xe = new XElement("remove");
                                                            xe.SetAttributeValue("name", o);
                                                            return xe;
                                                        });

                    // The XElement constructor enumerates removeEltList at once, so the remove
                    // elements are built here from the loaded web.config.
                    XElement removeModules = new XElement("modules", removeEltList);
                    XElement mergeRoot = new XElement("system.webServer", removeModules);

                    // A merge document without a root element gets nothing added, but it is still
                    // reserialized at the end.
                    if (merge.Root != null)
                        merge.Root.Add(mergeRoot);
                    
                }
            }
            catch (Exception)
            {
                // Any failure to parse the merge text or to load web.config, including a missing
                // file, returns the original string.
                return xmlMergeDocument;
            }

            // When the web.config has no modules element, the result is the merge document
            // reserialized by XDocument, so its formatting can differ from the input.
            return merge.ToString();
        }

        /// <summary>
        /// Checks the credentials by requesting an OAuth access token from the core service.
        /// controlWithError names the input field to flag: "sdkuser" for rejected credentials and
        /// "serviceurl" for connection problems. It stays empty, and message stays null, when the
        /// user or password is missing.
        /// </summary>
        public bool ValidateSdkUser(string coreUrl, string sdkUser, string sdkPass, out string controlWithError,
                                    out string message)
        {
            controlWithError = string.Empty;
            message = null;

            if (string.IsNullOrEmpty(sdkUser) || string.IsNullOrEmpty(sdkPass))
                return false;

            try
            {
                // Replaces the process-wide certificate callback while the token is requested, so
                // it also applies to any other HTTPS request the process makes in that time.
                ServicePointManager.ServerCertificateValidationCallback = 
                        (obj, certificate, chain, errors) =>
                                {
                                    // Accepts a certificate with no policy errors. When the only
                                    // problem is the chain, it accepts certificates whose issuer
                                    // string equals one of two fixed root CA names. Every other
                                    // case is rejected.
                                    if (errors == SslPolicyErrors.None)
                                        return true;

                                    // if the certificate has been issued by the default certificate provisioning
                                    if (errors == SslPolicyErrors.RemoteCertificateChainErrors)
                                    {
                                        if (string.Equals(certificate.Issuer, "CN=QuasaRo Default Root CA, O=ValnoMex, OU=Dev, L=Kalmar, C=SE"))
                                            return true;

                                        if (string.Equals(certificate.Issuer, "CN=My QuasaRo Root CA, O=Beldavia, OU=Dev, L=Kalmar, C=SE"))
                                            return true;
                                    }

                                    return false;
                                };

                string accessToken = OAuthTokenUtil.RequestAccessToken(coreUrl, sdkUser, sdkPass);
                // An empty token means the service answered but issued nothing, so the error is
                // put on the user field.
                if (string.IsNullOrEmpty(accessToken))
                {
                    controlWithError = "sdkuser";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // By default the error is put on the URL field and the raw exception message is
                // shown.
                controlWithError = "serviceurl";
                message = ex.Message;

                // Only a WebException carried as the inner exception is translated; any other
                // exception keeps its raw message.
                if (ex.InnerException is WebException)
                {
                    WebException webEx = (WebException) ex.InnerException;
                    // An HTTP 401 response moves the error to the user field with the credentials
                    // message.
                    if (webEx.Response is HttpWebResponse && ((HttpWebResponse) webEx.Response).StatusCode == HttpStatusCode.Unauthorized)
                    {
                        controlWithError = "sdkuser";
                        message = Resources.UserOrPasswordError;

                        return false;
                    }

                    // Maps the failure status to a resource message, e.g. a DNS failure formats
                    // coreUrl into CannotResolveUrl.
                    switch (webEx.Status)
                    {
                        case WebExceptionStatus.ConnectFailure:
                            message = Resources.CoreServiceDoesNotExistOrIsOlderThan44;
                            break;

                        case WebExceptionStatus.NameResolutionFailure:
                        case WebExceptionStatus.ProxyNameResolutionFailure:
                            message = string.Format(Resources.CannotResolveUrl, coreUrl);
                            break;

                        case WebExceptionStatus.TrustFailure:
                            message = Resources.CoreUriTrustFailure;
                            break;

                        default:
                            message = string.Format(Resources.CannotConnectToCoreService, coreUrl, webEx.Status);
                            break;
                    }
                }

                return false;
            }
            finally
            {
                // Cleared on every exit path, so later requests use the default certificate
                // validation.
                ServicePointManager.ServerCertificateValidationCallback = null;
            }
        }

        /// <summary>
        /// Returns through WMI the start account of the named Windows service, or "" when no
        /// service has that name.
        /// </summary>
        public string GetCoreServiceUser(string serviceName)
        {
            // Escapes backslashes and apostrophes for the WQL string literal, e.g. a'b becomes
            // a\'b. A null name is treated as empty.
            string escapedServiceName = (serviceName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            var query = new SelectQuery($"select name, startname from Win32_Service where name = '{escapedServiceName}'");
            using (var search = new ManagementObjectSearcher(query))
            {
                // Returns on the first result, so only one service is ever read.
                foreach (ManagementObject service in search.Get())
                    return service["startname"].ToString();
            }

            return "";
        }

        public List<ServiceController> GetInstalledCoreInstances()
        {
            ServiceController[] services = ServiceController.GetServices();
            // Prefix match, so every core instance is listed whatever name follows the '$'.
            return
                services.Where(serviceController => serviceController.ServiceName.StartsWith("QuasaRo Host Service$"))
                        .ToList();
        }

        /// <summary>
        /// Reads the ImagePath value under HKLM\SYSTEM\CurrentControlSet\Services and expands
        /// environment variables such as %ProgramFiles%. Only local services are accepted, i.e.
        /// MachineName ".".
        /// </summary>
        public string GetExecutionPathForService(ServiceController sc)
        {
            var regInfo = "SYSTEM\\CurrentControlSet\\Services\\" + sc.ServiceName;
            var regRootKey = Registry.LocalMachine;

            if (sc.MachineName != ".")
                throw new ApplicationException($"Only local services can be handeled! [{sc.MachineName}]");

            RegistryKey regKey = regRootKey.OpenSubKey(regInfo);
            if (regKey == null)
                throw new ApplicationException($"The execution path of service '{sc.ServiceName}', could not be read.");
            // Trim strips double quotes only at the two ends of the value.
            var executablePath = regKey.GetValue("ImagePath").ToString().Trim(new[] {'"'});
            regKey.Close();
            return Environment.ExpandEnvironmentVariables(executablePath);
        }

        /// <summary>
        /// Returns null when the path is empty, has no directory part, names a directory that
        /// doesn't exist, or has an unreadable version. Exceptions from GetExecutionPathForService
        /// reach the caller.
        /// </summary>
        public Version GetFileVersionForService(ServiceController sc)
        {
            string executionPath = GetExecutionPathForService(sc);
            if (string.IsNullOrEmpty(executionPath))
                return null;

            string serviceInstallationPath = Path.GetDirectoryName(executionPath);
            if (string.IsNullOrEmpty(serviceInstallationPath))
                return null;

            var folderInfo = new DirectoryInfo(serviceInstallationPath);
            if (!folderInfo.Exists)
                return null;

            return GetFileVersion(executionPath);
        }

        /// <summary>
        /// physicalPath must be the folder. Unlike the getters below, a path to the file itself is
        /// not reduced to its folder. A missing config file throws FileNotFoundException because
        /// the check sits outside the try, while a missing element or attribute gives an empty
        /// string.
        /// </summary>
        public string GetConfiguredConnectionStringForCore(string physicalPath, string fileName = "QuasaRo.Core.Host.exe.config")
        {
            if (!string.IsNullOrEmpty(physicalPath))
            {
                var finfo = new FileInfo(Path.Combine(Path.GetFullPath(physicalPath), fileName));
                ThrowIfFileDontExist(finfo);

                try
                {
                    var coreConfigDoc = XDocument.Load(finfo.FullName);
                    var entryElement =
                            coreConfigDoc.Root.XPathSelectElement("/configuration/connectionStrings/add [@name='QuasaRo.Core.DataAccess.IVContext']");
                    
                    var attribute = entryElement.Attribute("connectionString");
                    
                    if (attribute != null) 
                        return attribute.Value;
                }
                catch (Exception)
                {
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Accepts the folder or a file inside it through RemoveFileFromPathIfExists. A path that
        /// does not exist becomes null and yields an empty string. Reads the ServiceBaseUrl key
        /// from the quasaro.core appSettings.
        /// </summary>
        public string GetServiceBaseUrlForCore(string physicalPath, string fileName = "QuasaRo.Core.Host.exe.config")
        {
            physicalPath = RemoveFileFromPathIfExists(physicalPath);
            if (!string.IsNullOrEmpty(physicalPath))
            {
                var finfo = new FileInfo(Path.Combine(physicalPath, fileName));
                ThrowIfFileDontExist(finfo);

                try
                {

                    var coreConfigDoc = XDocument.Load(finfo.FullName);
                    var entryElement =
                        coreConfigDoc.Root.XPathSelectElement("/configuration/quasaro.core/appSettings/add [@key='ServiceBaseUrl']");

                    var attribute = entryElement.Attribute("value");
                    if (attribute != null) return attribute.Value;
                }
                catch (Exception)
                {
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Same pattern as GetServiceBaseUrlForCore, reading the UploadFolder key.
        /// </summary>
        public string GetUploadFolderForCore(string physicalPath, string fileName = "QuasaRo.Core.Host.exe.config")
        {
            physicalPath = RemoveFileFromPathIfExists(physicalPath);
            if (!string.IsNullOrEmpty(physicalPath))
            {
                var finfo = new FileInfo(Path.Combine(physicalPath, fileName));
                ThrowIfFileDontExist(finfo);

                try
                {
                    var coreConfigDoc = XDocument.Load(finfo.FullName);
                    var entryElement =
                        coreConfigDoc.Root.XPathSelectElement("/configuration/quasaro.core/appSettings/add [@key='UploadFolder']");

                    var attribute = entryElement.Attribute("value");
                    if (attribute != null) return attribute.Value;
                }
                catch (Exception)
                {
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Same pattern, reading the DiskStorage_SavePath key.
        /// </summary>
        public string GetDiskStorageFolderForCore(string physicalPath, string fileName = "QuasaRo.Core.Host.exe.config")
        {
            physicalPath = RemoveFileFromPathIfExists(physicalPath);
            if (!string.IsNullOrEmpty(physicalPath))
            {
                var finfo = new FileInfo(Path.Combine(physicalPath, fileName));
                ThrowIfFileDontExist(finfo);

                try
                {
                    var coreConfigDoc = XDocument.Load(finfo.FullName);
                    var entryElement =
                        coreConfigDoc.Root.XPathSelectElement("/configuration/quasaro.core/appSettings/add [@key='DiskStorage_SavePath']");

                    var attribute = entryElement.Attribute("value");
                    if (attribute != null) return attribute.Value;
                }
                catch (Exception)
                {
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Same pattern, reading the ZipArchiveFolder key.
        /// </summary>
        public string GetZipArchiveFolderForCore(string physicalPath, string fileName = "QuasaRo.Core.Host.exe.config")
        {
            physicalPath = RemoveFileFromPathIfExists(physicalPath);
            if (!string.IsNullOrEmpty(physicalPath))
            {
                var finfo = new FileInfo(Path.Combine(physicalPath, fileName));
                ThrowIfFileDontExist(finfo);

                try
                {
                    var coreConfigDoc = XDocument.Load(finfo.FullName);
                    var entryElement =
                        coreConfigDoc.Root.XPathSelectElement("/configuration/quasaro.core/appSettings/add [@key='ZipArchiveFolder']");

                    var attribute = entryElement.Attribute("value");
                    if (attribute != null) return attribute.Value;
                }
                catch (Exception)
                {
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads the address attribute of quasaro.client/quasaRoCore. There is no try here, so bad
        /// XML or a missing element surfaces as an exception to the caller, unlike the core
        /// getters.
        /// </summary>
        public string GetCoreAddressFromClientConfig(string physicalPath, string fileName = "QuasaRo.Client.config")
        {
            if (!string.IsNullOrEmpty(physicalPath))
            {
                var finfo = new FileInfo(Path.Combine(Path.GetFullPath(physicalPath), fileName));
                ThrowIfFileDontExist(finfo);
                var coreConfigDoc = XDocument.Load(finfo.FullName);

                if (coreConfigDoc.Root != null)
                {
                    XAttribute xAttribute =
                        coreConfigDoc.Root.XPathSelectElement("/quasaro.client/quasaRoCore").Attribute("address");
                    if (xAttribute != null)
                        return xAttribute.Value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads the key attribute of quasaro.client/authentication/sdkIdentity. Exceptions reach
        /// the caller as in GetCoreAddressFromClientConfig.
        /// </summary>
        public string GetConfiguredSdkIdentityForUi(string physicalPath, string fileName = "QuasaRo.Client.config")
        {
            if (!string.IsNullOrEmpty(physicalPath))
            {
                var finfo = new FileInfo(Path.Combine(Path.GetFullPath(physicalPath), fileName));
                ThrowIfFileDontExist(finfo);
                var coreConfigDoc = XDocument.Load(finfo.FullName);

                if (coreConfigDoc.Root != null)
                {
                    XAttribute xAttribute =
                        coreConfigDoc.Root.XPathSelectElement("/quasaro.client/authentication/sdkIdentity").Attribute("key");
                    if (xAttribute != null)
                        return xAttribute.Value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads the secret attribute of the same sdkIdentity element, with the same exception
        /// behaviour.
        /// </summary>
        public string GetConfiguredSdkPasswordForUi(string physicalPath, string fileName = "QuasaRo.Client.config")
        {
            if (!string.IsNullOrEmpty(physicalPath))
            {
                var finfo = new FileInfo(Path.Combine(Path.GetFullPath(physicalPath), fileName));
                ThrowIfFileDontExist(finfo);
                var coreConfigDoc = XDocument.Load(finfo.FullName);

                if (coreConfigDoc.Root != null)
                {
                    XAttribute xAttribute =
                        coreConfigDoc.Root.XPathSelectElement("/quasaro.client/authentication/sdkIdentity").Attribute("secret");

                    if (xAttribute != null)
                        return xAttribute.Value;
                }
            }

            return string.Empty;
        }



        /// <summary>
        /// Pairs with the service naming above. "QuasaRo Host Service$Prod" gives "Prod", a name
        /// without '$' gives "Default", and a name with two or more '$' throws.
        /// </summary>
        public string ExtractInstanceName(string serviceName)
        {
            string[] parts = serviceName.Split('$');
            if (parts.Length == 2)
                return parts[1];

            if (parts.Length == 1)
                return "Default";

            throw new ApplicationException("Invalid service name!");
        }

        /// <summary>
        /// Example: "Data Source=srv;Initial Catalog=db" with key "initial catalog" gives "db". The
        /// key is compared case-insensitively.
        /// </summary>
        public string ExtractValueFromConnectionString(string connectionString, string key)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentNullException("connectionString");
            }

            string[] nodesWithValue = connectionString.Split(';');
            if (nodesWithValue.Length <= 0) return null;

            // First throws when no segment starts with the key. Because this is a prefix test, the
            // key "Data" matches the "Data Source=..." segment.
            string extractedValue = nodesWithValue.First(elm => elm.ToLower().StartsWith(key.ToLower()));
            // A value that itself contains '=' splits into more than two parts and returns null.
            string[] valParts = extractedValue.Split(new[] {"="}, StringSplitOptions.RemoveEmptyEntries);
            if (valParts.Length != 2) return null;

            return valParts[1].Trim();
        }


        /// <summary>
        /// True when the URI is loopback or its host, parsed as an IP address, equals one of this
        /// machine's addresses.
        /// </summary>
        public bool IsCoreLocal(Uri coreUri)
        {
            string hostName = Dns.GetHostName();
            IPHostEntry localMachineInfo = Dns.GetHostEntry(hostName);
            return coreUri.IsLoopback || localMachineInfo.AddressList.FirstOrDefault(ip => ip.Equals(IPAddress.Parse(coreUri.Host))) != null;
        }





        /// <summary>
        /// physicalPath is the web.config file itself, opened as an exe config through a file map.
        /// Returns null when the system.web group or machineKey is absent, or when the decryption
        /// key is shorter than 48 characters, which rejects a setting such as
        /// "AutoGenerate,IsolateApps" (24 characters).
        /// </summary>
        public MachineKeySection GetSystemWebMachineKey(string physicalPath)
        {
            // map the web.config to a configuration object so we can get access to some of the sections for inspection
            var configFileMap = new ExeConfigurationFileMap();
            configFileMap.ExeConfigFilename = Path.GetFullPath(physicalPath);

            System.Configuration.Configuration configuration = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
            var systemWebSectionGroup = configuration.GetSectionGroup("system.web") as SystemWebSectionGroup;

            if (systemWebSectionGroup == null || systemWebSectionGroup.MachineKey == null || systemWebSectionGroup.MachineKey.DecryptionKey.Length < 48)
                return null;

            // Copies both keys into a new section, and Validation is always SHA1 whatever the
            // source says.
            return new MachineKeySection
            {
                DecryptionKey = systemWebSectionGroup.MachineKey.DecryptionKey,
                ValidationKey = systemWebSectionGroup.MachineKey.ValidationKey,
                Validation = MachineKeyValidation.SHA1
            };
        }

        /// <summary>
        /// 24 random bytes become a 48-character hex decryption key, which meets the 48-character
        /// minimum in GetSystemWebMachineKey. 64 bytes become a 128-character validation key.
        /// </summary>
        public MachineKeySection GenerateNewMachineKeySection()
        {
            return new MachineKeySection
            {
                DecryptionKey = GetRandomKey(24),
                ValidationKey = GetRandomKey(64),
                Validation = MachineKeyValidation.SHA1
            };
        }

        /// <summary>
        /// Takes the EPiServer site's machine key first, then the UI site's key under UiBasePath,
        /// and generates a new pair only when neither passes GetSystemWebMachineKey. This keeps the
        /// two sites sharing one key pair when either already has one.
        /// </summary>
        public void SetupMachineKeys(IUiWizard uiWizard)
        {
            MachineKeySection machineKeySection;
            string siteConfigPath = System.IO.Path.Combine(uiWizard.CurrentEpiSite.PhysicalPath, "web.config");
            string uiConfigPath = System.IO.Path.Combine(System.IO.Path.Combine(UiBasePath, uiWizard.CurrentEpiSite.SiteName), "web.config");

            MachineKeySection siteMachineKey = GetSystemWebMachineKey(siteConfigPath);
            MachineKeySection uiMachineKey = GetSystemWebMachineKey(uiConfigPath);

            if (siteMachineKey != null)
                machineKeySection = siteMachineKey;
            else if (uiMachineKey != null)
                machineKeySection = uiMachineKey;
            else
                machineKeySection = GenerateNewMachineKeySection();

            uiWizard.ValidationKey = machineKeySection.ValidationKey;
            uiWizard.DecryptionKey = machineKeySection.DecryptionKey;
        }


        public static Version GetFileVersion(string physicalPath)
        {
            try
            {
                string fileVersion = FileVersionInfo.GetVersionInfo(physicalPath).FileVersion;
                return new Version(fileVersion);
            }
            catch (Exception)
            {
            }

            return null;
        }


        /// <summary>
        /// Fills the buffer from the cryptographic RNG and writes two uppercase hex characters per
        /// byte, so the string is twice bytelength long.
        /// </summary>
        private string GetRandomKey(int bytelength)
        {
            var randomBytes = new byte[bytelength];
            var rng = new RNGCryptoServiceProvider();
            rng.GetBytes(randomBytes);
            var sb = new StringBuilder(bytelength * 2);
            foreach (byte b in randomBytes)
                sb.Append(String.Format("{0:X2}", b));

            return sb.ToString().Trim();
        }

        /// <summary>
        /// validOnly is false, so expired or untrusted certificates still match the thumbprint. The
        /// store is closed before returning.
        /// </summary>
        private static X509Certificate TryFindCert(Binding binding, StoreLocation location)
        {
            var store = new X509Store(location);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate foundCert =
                store.Certificates.Find(X509FindType.FindByThumbprint, ByteArrayToString(binding.CertificateHash), false).OfType
                    <X509Certificate>().FirstOrDefault();
            store.Close();

            return foundCert;
        }

        /// <summary>
        /// Writes two lowercase hex characters per byte, e.g. {0xAB, 0x01} gives "ab01", the
        /// thumbprint form passed to FindByThumbprint.
        /// </summary>
        private static string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length*2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        /// <summary>
        /// Encrypts "username:password" with Rijndael. The output is a 4-byte IV length in
        /// BitConverter's byte order, then the IV, then the ciphertext, and the whole is
        /// Base64-encoded and then URL-escaped.
        /// </summary>
        private string EncryptRequest(string username, string password)
        {
            string payload = $"{username}:{password}";
            byte[] encrypted;
            RijndaelManaged r = new RijndaelManaged();
            Rfc2898DeriveBytes secret = new Rfc2898DeriveBytes(SharedSecret, Encoding.UTF8.GetBytes(SharedSalt));

            // At Rijndael's default 256-bit key size this draws 32 bytes from the PBKDF2
            // derivation.
            r.Key = secret.GetBytes(r.KeySize/8);

            // Uses the IV that RijndaelManaged generated at random, so the same credentials
            // encrypt differently on each call and a decryptor must read the IV from the prefix.
            // At the default 128-bit block it is 16 bytes, making the prefix 20 bytes.
            ICryptoTransform enc = r.CreateEncryptor(r.Key, r.IV);
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write(BitConverter.GetBytes(r.IV.Length), 0, 4);
                    ms.Write(r.IV, 0, r.IV.Length);

                    // Disposing the writer and then the crypto stream flushes the final padded
                    // block before ms.ToArray reads the buffer.
                    using (CryptoStream cs = new CryptoStream(ms, enc, CryptoStreamMode.Write))
                    {
                        using (StreamWriter sw = new StreamWriter(cs))
                        {
                            sw.Write(payload);
                        }
                    }

                    encrypted = ms.ToArray();
                }
            }
            finally
            {
                // Clear releases the key material even when encryption fails.
                r.Clear();
            }

            {
                string base64Credentials = Convert.ToBase64String(encrypted);
                // Escapes the Base64 characters '+', '/' and '=' so the text can travel in a URL.
                base64Credentials = Uri.EscapeDataString(base64Credentials);

                return base64Credentials;
            }
        }

        /// <summary>
        /// Turns a path into a folder. Null or "" is returned as given, and a trailing backslash is
        /// left as is. An existing directory gets a backslash appended. An existing file gives its
        /// folder, e.g. C:\Core\QuasaRo.Core.Host.exe gives C:\Core. Anything else gives null.
        /// </summary>
        internal string RemoveFileFromPathIfExists(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            if (path.EndsWith("\\")) return path;

            var dirInfo = new DirectoryInfo(path);
            if (dirInfo.Exists)
                return path + "\\";

            var fInfo = new FileInfo(path);
            if (!fInfo.Exists) return null;

            return Path.GetDirectoryName(path);
        }

        internal void ThrowIfFileDontExist(FileInfo file)
        {
            // Throwing FileNotFoundException here lets callers put the full missing path in front
            // of the user.
            if (!file.Exists)
                throw new FileNotFoundException("The file '" + file.FullName + "' does not exist!");
        }

        /// <summary>
        /// Shows an error box for a missing configuration file and a warning box for the manual SDK
        /// user case. Any other reason shows nothing.
        /// </summary>
        public void ReportException(IvReportReason reason)
        {
            string message = "";

            switch (reason)
            {
                case IvReportReason.IvError_ConfigurationFileMissing:
                    message = "A Configurationfile were not found- or was corrupted! Installation/Upgrade is not possible.\r\n";
                    break;

            }

            if (!string.IsNullOrEmpty(message))
            {
                MessageBox.Show(message, "Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }


            // Reached only when the first switch produced no message, so each reason shows at most
            // one box.
            switch (reason)
            {
                case IvReportReason.IvWarning_IdpEnterManualSdkUser:
                    message = "A Configurationfile were not found.\r\nPlease, enter the Quasaro Client identity manually...";
                    break;

            }

            if (!string.IsNullOrEmpty(message))
            {
                MessageBox.Show(message, "Installation Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }


        }

        /// <summary>
        /// Lists the username column of the ClientIdentities table in the core database. The
        /// connection string is read before the try, so a missing config file throws to the caller.
        /// Any later failure, including an empty connection string, gives null instead of an empty
        /// list.
        /// </summary>
        public List<string> GetRegisteredClientIdentities(string configPath)
        {
            string conString = GetConfiguredConnectionStringForCore(configPath);
            List<string> rList = new List<string>();
            try
            {
                using (SqlConnection conn = new SqlConnection(conString))
                {
                    conn.Open();
                    using (SqlCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT username from ClientIdentities";
                        cmd.CommandType = CommandType.Text;
                        using (SqlDataReader sqlReader = cmd.ExecuteReader())
                        {
                            while (sqlReader.Read())
                            {
                                // GetString throws on a NULL username, and the catch below then
                                // makes the whole call return null.
                                string uname = sqlReader.GetString(0);
                                rList.Add(uname);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }

            return rList;
        }
    }
}
