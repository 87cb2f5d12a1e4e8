/*
 * Registers data-access services in a StructureMap container: it installs a fresh default cache
 * interception policy, optionally adds profiling and cache interceptors for repositories based on
 * configuration flags, and adds the repository registry. It then runs the application-settings
 * configurator and, when its type can be loaded by name, the small-media storage configurator
 * against the same container.
 */
using System;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess.Repositories;

namespace QuasaRo.Core.DataAccess
{
    public class DataAccessContainerConfigurator : IContainerConfigurator
    {
        public void ConfigureContainer(StructureMap.IContainer container)
        {
            if (container == null)
            {
                throw new ArgumentNullException(nameof(container));
            }
            // Assigned before Configure so that the interceptor registered below is the same
            // instance later readers of Default see.
            CacheInterceptorPolicy.Default = new CacheInterceptorPolicy();
            container.Configure((x) =>
                {
                    if (QuasaRoCommonConfigUtil.Options.ApplicationInsightsEnableProfiling)
                    {
                        x.Policies.Interceptors(new ProfilingInterceptorPolicy<IRepository>("Repository"));
                    }
                    if (!CoreConfigurationSection.Instance.DisableRepositoryCache)
                    {
                        x.Policies.Interceptors(CacheInterceptorPolicy.Default);
                    }
                    x.AddRegistry<RepositoryRegistry>();
                }
            );

            var configurator = new ApplicationSettingsHelperConfigurator();
            configurator.ConfigureContainer(container);
            // QuasaRo.Core.Storage builds on this assembly, so its configurator is loaded by name.
            var smallMediaConfigurator = Type.GetType("QuasaRo.Core.Storage.SmallMediaStorage.SmallMediaStorageConfigurator, QuasaRo.Core.Storage");
            // Type.GetType returns null when the type cannot be resolved, so storage configuration
            // is skipped instead of failing.
            if (smallMediaConfigurator != null)
                ((IContainerConfigurator)Activator.CreateInstance(smallMediaConfigurator)).ConfigureContainer(container);
        }
    }
}
