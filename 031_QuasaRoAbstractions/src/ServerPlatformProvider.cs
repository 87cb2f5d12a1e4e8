/*
 * Base for providers loaded from configuration that register platform-specific services in a
 * StructureMap container.
 */
using System.Configuration.Provider;
using StructureMap;

namespace QuasaRo.Abstractions
{
    public abstract class ServerPlatformProvider : ProviderBase
    {

        public abstract void ConfigureDependencyContainer(IContainer container);
    }
}
