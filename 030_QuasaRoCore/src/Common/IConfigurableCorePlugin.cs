/*
 * Plugin that can additionally be loaded with its registered plugin information.
 */
using QuasaRo.Common.Lib;

namespace QuasaRo.Core.Common
{
    public interface IConfigurableCorePlugin : ICorePlugin
    {
        void Load(ICorePluginInfo pluginInfo);
    }
}
