// Stand-in for Microsoft.Web.Administration (the IIS configuration API), which no registry serves.
// ServerManager reads and writes an applicationHost-style XML file: by default the path in the environment
// variable QUASARO_APPLICATIONHOST_CONFIG, else IIS's own %windir%\System32\inetsrv\config\applicationHost.config.
// Shape: configuration/system.applicationHost/{applicationPools/add[processModel], sites/site[application/
// virtualDirectory, bindings/binding]}.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ManagedPipelineMode
    {
        Integrated = 0,
        Classic = 1
    }

    public enum ProcessModelIdentityType
    {
        LocalSystem = 0,
        LocalService = 1,
        NetworkService = 2,
        SpecificUser = 3,
        ApplicationPoolIdentity = 4
    }

    public class ServerManager : IDisposable
    {
        public const string ConfigPathVariable = "QUASARO_APPLICATIONHOST_CONFIG";

        private readonly string _path;
        private readonly XDocument _document;

        public ServerManager()
            : this(Environment.GetEnvironmentVariable(ConfigPathVariable)
                   ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"inetsrv\config\applicationHost.config"))
        {
        }

        public ServerManager(string applicationHostConfigurationPath)
        {
            _path = applicationHostConfigurationPath;
            _document = File.Exists(_path) ? XDocument.Load(_path) : new XDocument(new XElement("configuration"));
            var host = Child(_document.Root, "system.applicationHost");
            ApplicationPools = new ApplicationPoolCollection(Child(host, "applicationPools"));
            Sites = new SiteCollection(Child(host, "sites"));
        }

        internal static XElement Child(XElement parent, string name)
        {
            var child = parent.Element(name);
            if (child == null)
            {
                child = new XElement(name);
                parent.Add(child);
            }
            return child;
        }

        public ApplicationPoolCollection ApplicationPools { get; private set; }
        public SiteCollection Sites { get; private set; }

        public void CommitChanges()
        {
            _document.Save(_path);
        }

        public void Dispose()
        {
        }
    }

    public class ApplicationPoolCollection : IEnumerable<ApplicationPool>
    {
        private readonly XElement _element;

        internal ApplicationPoolCollection(XElement element)
        {
            _element = element;
        }

        public ApplicationPool this[string name]
        {
            get { return this.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public ApplicationPool CreateElement()
        {
            return new ApplicationPool(new XElement("add"));
        }

        public ApplicationPool Add(ApplicationPool pool)
        {
            _element.Add(pool.Element);
            return pool;
        }

        public IEnumerator<ApplicationPool> GetEnumerator()
        {
            return _element.Elements("add").Select(e => new ApplicationPool(e)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ApplicationPool
    {
        internal ApplicationPool(XElement element)
        {
            Element = element;
            ProcessModel = new ApplicationPoolProcessModel(ServerManager.Child(element, "processModel"));
        }

        internal XElement Element { get; private set; }

        public string Name
        {
            get { return (string)Element.Attribute("name"); }
            set { Element.SetAttributeValue("name", value); }
        }

        public string ManagedRuntimeVersion
        {
            get { return (string)Element.Attribute("managedRuntimeVersion") ?? "v4.0"; }
            set { Element.SetAttributeValue("managedRuntimeVersion", value); }
        }

        public ManagedPipelineMode ManagedPipelineMode
        {
            get
            {
                var value = (string)Element.Attribute("managedPipelineMode");
                return value == null ? ManagedPipelineMode.Integrated : (ManagedPipelineMode)Enum.Parse(typeof(ManagedPipelineMode), value, true);
            }
            set { Element.SetAttributeValue("managedPipelineMode", value.ToString()); }
        }

        public ApplicationPoolProcessModel ProcessModel { get; private set; }

        public void Delete()
        {
            Element.Remove();
        }
    }

    public class ApplicationPoolProcessModel
    {
        private readonly XElement _element;

        internal ApplicationPoolProcessModel(XElement element)
        {
            _element = element;
        }

        public ProcessModelIdentityType IdentityType
        {
            get
            {
                var value = (string)_element.Attribute("identityType");
                return value == null ? ProcessModelIdentityType.ApplicationPoolIdentity : (ProcessModelIdentityType)Enum.Parse(typeof(ProcessModelIdentityType), value, true);
            }
            set { _element.SetAttributeValue("identityType", value.ToString()); }
        }

        public string UserName
        {
            get { return (string)_element.Attribute("userName") ?? string.Empty; }
            set { _element.SetAttributeValue("userName", value); }
        }

        public bool LoadUserProfile
        {
            get { return string.Equals((string)_element.Attribute("loadUserProfile"), "true", StringComparison.OrdinalIgnoreCase); }
            set { _element.SetAttributeValue("loadUserProfile", value ? "true" : "false"); }
        }
    }

    public class SiteCollection : IEnumerable<Site>
    {
        private readonly XElement _element;

        internal SiteCollection(XElement element)
        {
            _element = element;
        }

        public Site this[string name]
        {
            get { return this.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator<Site> GetEnumerator()
        {
            return _element.Elements("site").Select(e => new Site(e)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Site
    {
        private readonly XElement _element;

        internal Site(XElement element)
        {
            _element = element;
            Bindings = ServerManager.Child(element, "bindings").Elements("binding").Select(b => new Binding(b)).ToList();
        }

        public string Name
        {
            get { return (string)_element.Attribute("name"); }
        }

        public IList<Binding> Bindings { get; private set; }

        private XElement RootApplication
        {
            get { return _element.Elements("application").FirstOrDefault(a => (string)a.Attribute("path") == "/"); }
        }

        /// <summary>Application pool of the site's root application.</summary>
        public string ApplicationPoolName
        {
            get { return RootApplication == null ? null : (string)RootApplication.Attribute("applicationPool"); }
        }

        /// <summary>Physical path of the root application's root virtual directory.</summary>
        public string PhysicalPath
        {
            get
            {
                var directory = RootApplication == null ? null
                    : RootApplication.Elements("virtualDirectory").FirstOrDefault(v => (string)v.Attribute("path") == "/");
                return directory == null ? null : Environment.ExpandEnvironmentVariables((string)directory.Attribute("physicalPath"));
            }
        }
    }

    public class Binding
    {
        private readonly XElement _element;

        internal Binding(XElement element)
        {
            _element = element;
        }

        public string Protocol
        {
            get { return (string)_element.Attribute("protocol"); }
        }

        /// <summary>"ip:port:host".</summary>
        public string BindingInformation
        {
            get { return (string)_element.Attribute("bindingInformation"); }
        }

        public string Host
        {
            get
            {
                var parts = (BindingInformation ?? "").Split(':');
                return parts.Length > 2 ? parts[2] : string.Empty;
            }
        }

        public int Port
        {
            get
            {
                int port;
                var parts = (BindingInformation ?? "").Split(':');
                return parts.Length > 1 && int.TryParse(parts[1], out port) ? port : 0;
            }
        }

        /// <summary>Thumbprint bytes of the SSL certificate (hex in the file).</summary>
        public byte[] CertificateHash
        {
            get
            {
                var hex = (string)_element.Attribute("certificateHash") ?? "";
                var bytes = new byte[hex.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                }
                return bytes;
            }
        }
    }
}
