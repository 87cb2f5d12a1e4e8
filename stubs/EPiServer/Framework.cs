// Stand-in for EPiServer CMS (EPiServer.Framework): initializable modules and the initialization engine, framework
// configuration, localization and data annotations.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;

namespace EPiServer.Framework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(params Type[] dependencies)
        {
            Dependencies = dependencies;
        }

        public Type[] Dependencies { get; private set; }
    }

    public interface IInitializableModule
    {
        void Initialize(EPiServer.Framework.Initialization.InitializationEngine context);
        void Uninitialize(EPiServer.Framework.Initialization.InitializationEngine context);
        void Preload(string[] parameters);
    }
}

namespace EPiServer.Framework.Initialization
{
    /// <summary>
    /// Finds the [InitializableModule] classes of the given assemblies, runs their Initialize in dependency order and
    /// then raises InitComplete.
    /// </summary>
    public class InitializationEngine
    {
        private readonly List<IInitializableModule> _modules = new List<IInitializableModule>();

        public InitializationEngine(IEnumerable<Assembly> assemblies)
        {
            Assemblies = assemblies.ToList();
        }

        public IList<Assembly> Assemblies { get; private set; }

        public IEnumerable<IInitializableModule> Modules { get { return _modules; } }

        public event EventHandler InitComplete;

        public void Initialize()
        {
            var types = Assemblies.SelectMany(a => a.GetTypes())
                .Where(t => !t.IsAbstract && typeof(IInitializableModule).IsAssignableFrom(t)
                            && t.IsDefined(typeof(InitializableModuleAttribute), false))
                .ToList();
            var ordered = new List<Type>();
            foreach (var type in types)
                AddInOrder(type, types, ordered, new HashSet<Type>());
            foreach (var type in ordered)
            {
                var module = (IInitializableModule)Activator.CreateInstance(type);
                module.Initialize(this);
                _modules.Add(module);
            }
            var handler = InitComplete;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public void Uninitialize()
        {
            for (int i = _modules.Count - 1; i >= 0; i--)
                _modules[i].Uninitialize(this);
            _modules.Clear();
        }

        private static void AddInOrder(Type type, IList<Type> found, IList<Type> ordered, ISet<Type> visiting)
        {
            if (ordered.Contains(type))
                return;
            if (!visiting.Add(type))
                throw new InvalidOperationException("Circular module dependency at " + type.FullName);
            foreach (ModuleDependencyAttribute dependency in type.GetCustomAttributes(typeof(ModuleDependencyAttribute), false))
            {
                foreach (var dependencyType in dependency.Dependencies.Where(found.Contains))
                    AddInOrder(dependencyType, found, ordered, visiting);
            }
            ordered.Add(type);
        }
    }
}

namespace EPiServer.Framework.Configuration
{
    /// <summary>The episerver.framework section; without one in the configuration an empty section is used.</summary>
    public class EPiServerFrameworkSection : ConfigurationSection
    {
        private static EPiServerFrameworkSection _instance;

        public static EPiServerFrameworkSection Instance
        {
            get
            {
                return _instance ?? (_instance = (ConfigurationManager.GetSection("episerver.framework") as EPiServerFrameworkSection)
                                                 ?? new EPiServerFrameworkSection());
            }
            set { _instance = value; }
        }

        [ConfigurationProperty("virtualPathProviders")]
        public ProviderSettingsCollection VirtualPathProviders
        {
            get { return (ProviderSettingsCollection)base["virtualPathProviders"]; }
        }
    }
}

namespace EPiServer.Framework.Localization
{
    /// <summary>Language strings by key; a key nobody added answers its last segment.</summary>
    public class LocalizationService
    {
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static LocalizationService Current { get; set; } = new LocalizationService();

        public void Add(string key, string value)
        {
            _strings[key] = value;
        }

        public string GetString(string resourceKey)
        {
            string value;
            if (resourceKey != null && _strings.TryGetValue(resourceKey, out value))
                return value;
            return resourceKey == null ? null : resourceKey.Substring(resourceKey.LastIndexOf('/') + 1);
        }
    }
}

namespace EPiServer.Framework.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class EditorHintAttribute : Attribute
    {
        public EditorHintAttribute(string uiHint)
        {
            UIHint = uiHint;
        }

        public string UIHint { get; private set; }
    }
}
