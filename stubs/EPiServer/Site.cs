// Stand-in for EPiServer CMS: site settings, content repository, service locator, security, profile and
// globalization that the QuasaRo add-on reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Web;
using EPiServer.Core;

namespace EPiServer
{
    public interface IContentRepository
    {
        T Get<T>(ContentReference contentLink) where T : IContentData;
    }

    /// <summary>Content kept in memory, by id.</summary>
    public class ContentRepository : IContentRepository
    {
        private readonly Dictionary<int, IContent> _contents = new Dictionary<int, IContent>();

        public void Save(IContent content)
        {
            _contents[content.ContentLink.ID] = content;
        }

        public T Get<T>(ContentReference contentLink) where T : IContentData
        {
            IContent content;
            if (!_contents.TryGetValue(contentLink.ID, out content))
                throw new ArgumentException("No content " + contentLink);
            return (T)(object)content;
        }
    }

    public static class UriSupport
    {
        /// <summary>Resolves a path below the CMS UI folder (Settings.UIUrl) to an application path.</summary>
        public static string ResolveUrlFromUIBySettings(string relativePath)
        {
            var ui = EPiServer.Configuration.Settings.Instance.UIUrl ?? "~/episerver/";
            var baseUrl = VirtualPathUtility.AppendTrailingSlash(ui.TrimStart('~'));
            return baseUrl + relativePath.TrimStart('/');
        }
    }
}

namespace EPiServer.Configuration
{
    public class Settings
    {
        public static Settings Instance { get; set; } = new Settings
        {
            SiteUrl = new Uri("http://127.0.0.1/"),
            UIUrl = "~/episerver/"
        };

        public Uri SiteUrl { get; set; }
        public string UIUrl { get; set; }
    }
}

namespace EPiServer.ServiceLocation
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ServiceConfigurationAttribute : Attribute
    {
        public ServiceConfigurationAttribute()
        {
        }

        public ServiceConfigurationAttribute(Type serviceType)
        {
            ServiceType = serviceType;
        }

        public Type ServiceType { get; set; }
    }

    public interface IServiceLocator
    {
        T GetInstance<T>();
    }

    /// <summary>Services registered by type; several may stand under one type.</summary>
    public class ServiceLocator : IServiceLocator
    {
        private readonly Dictionary<Type, List<object>> _services = new Dictionary<Type, List<object>>();

        public static IServiceLocator Current { get; set; } = new ServiceLocator();

        public void Register(Type serviceType, object instance)
        {
            List<object> list;
            if (!_services.TryGetValue(serviceType, out list))
                _services[serviceType] = list = new List<object>();
            list.Add(instance);
        }

        /// <summary>Registers every [ServiceConfiguration] class of the assembly under its service type.</summary>
        public void Scan(System.Reflection.Assembly assembly)
        {
            foreach (var type in assembly.GetTypes())
            {
                foreach (ServiceConfigurationAttribute attribute in type.GetCustomAttributes(typeof(ServiceConfigurationAttribute), false))
                    Register(attribute.ServiceType ?? type, Activator.CreateInstance(type));
            }
        }

        public T GetInstance<T>()
        {
            List<object> list;
            if (_services.TryGetValue(typeof(T), out list) && list.Count > 0)
                return (T)list[list.Count - 1];
            throw new InvalidOperationException("No service registered for " + typeof(T).FullName);
        }
    }
}

namespace EPiServer.Security
{
    public static class PrincipalInfo
    {
        public static bool HasEditAccess
        {
            get { return IsInRole("WebEditors") || HasAdminAccess; }
        }

        public static bool HasAdminAccess
        {
            get { return IsInRole("WebAdmins") || IsInRole("Administrators"); }
        }

        private static bool IsInRole(string role)
        {
            var user = Thread.CurrentPrincipal;
            return user != null && user.Identity != null && user.Identity.IsAuthenticated && user.IsInRole(role);
        }
    }
}

namespace EPiServer.Personalization
{
    public class EPiServerProfile
    {
        public static bool Enabled { get; set; }
        public static EPiServerProfile Current { get; set; } = new EPiServerProfile();
        public string Language { get; set; }
    }
}

namespace EPiServer.Globalization
{
    public class SystemLanguage
    {
        public static SystemLanguage Instance { get; } = new SystemLanguage();

        /// <summary>Sets the thread culture to the given language; null or empty keeps the current one.</summary>
        public void SetCulture(string language)
        {
            if (!string.IsNullOrEmpty(language))
                Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo(language);
        }
    }

    public class UserInterfaceLanguage
    {
        public static UserInterfaceLanguage Instance { get; } = new UserInterfaceLanguage();

        public void SetCulture(string language)
        {
            if (!string.IsNullOrEmpty(language))
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(language);
        }
    }
}
