/*
 * Holds a plugin's id, type name, configuration and priority together with its instance, either
 * created from the type name or supplied directly.
 */
using System;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Common.Data
{
    [Serializable]
    public class CorePluginInfo<TPlugin> : ICorePluginInfo where TPlugin : class
    {
        private readonly TPlugin _instance;

        public TPlugin Instance => _instance;

        public string TypeName { get; }

        public int Id { get; }

        public string Config { get; }

        public int? Priority { get; }


        public CorePluginInfo(int id, string typeName, string config, int? priority = null)
        {
            TypeName = typeName;
            Id = id;
            Config = config;
            Priority = priority;

            // Must run after the properties are set, because Load receives this object and reads
            // them.
            _instance = CreateInstance();
        }

        public CorePluginInfo(int id, TPlugin instance, string config = null, int? priority = null)
        {
            // A supplied instance is taken as it is: neither Load nor Init is called on it.
            if (instance == null)
            {
                throw new ArgumentNullException(nameof(instance));
            }

            Id = id;
            TypeName = instance.GetType().AssemblyUnqualifiedName();
            _instance = instance;
            Config = config;
            Priority = priority; 
        }

        /// <summary>
        /// Builds the plugin from TypeName through ActivatorUtil, then calls Load and after that
        /// Init, each only when the plugin implements the matching interface.
        /// </summary>
        private TPlugin CreateInstance()
        {
            var cf = IVObjectFactory.GetInstance<ICoreServiceFactory>();

            var plugin = ActivatorUtil.CreateInstance<TPlugin>(TypeName);
            if (plugin is IConfigurableCorePlugin configurable)
            {
                configurable.Load(this);
            }

            if (plugin is ICorePlugin core)
            {
                core.Init(cf);
            }

            return plugin;
        }
    }
}
