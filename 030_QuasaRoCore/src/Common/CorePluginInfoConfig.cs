/*
 * A plain data holder for one plugin entry behind ICorePluginInfo: an id, a type name, an optional
 * priority and a config string, set either through the constructor or one property at a time.
 */
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Common
{
    public class CorePluginInfoConfig : ICorePluginInfo
    {
        public int Id { get; set; }
        public string Config { get; set; }
        public string TypeName { get; set; }
        public int? Priority { get; set; }

        public CorePluginInfoConfig()
        {
        }

        public CorePluginInfoConfig(int id, string typeName, int? priority, string config)
        {
            Id = id;
            TypeName = typeName;
            Priority = priority;
            Config = config;
        }
    }
}
