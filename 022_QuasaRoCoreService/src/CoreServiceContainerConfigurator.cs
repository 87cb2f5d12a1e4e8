/*
 * Configures a StructureMap container for the core services. It registers pre-built instances for
 * the service factory, service context and repository factory, then an application instance cache,
 * then the registry of discovered services, and finally passes the same container to the data
 * access configurator.
 */
using System;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.Util;
using StructureMap;

namespace QuasaRo.Core.Service
{
    public class CoreServiceContainerConfigurator : IContainerConfigurator
    {
        [CLSCompliant(false)]
        public void ConfigureContainer(IContainer container)
        {
            // Rejects a null container before any registration is made.
            if(container == null){ throw new ArgumentNullException("container");}
            // User created service factory. This because a services should be able to call other services wheter or not they are in the same AppDomain)
            var serviceFactory = new StructureMapServiceFactory();
            var repoFactory = new StructureMapRepositoryFactory();
            var serviceContext = new QuasaRo.Core.Common.Services.CurrentUserServiceContext();
            container.Configure(_ =>
                                    {
                                        _.For<QuasaRo.Common.Services.IServiceFactory>().Use(serviceFactory);
                                        // The same factory object backs both factory interfaces,
                                        // so either lookup returns one shared instance.
                                        _.For<ICoreServiceFactory>().Use(serviceFactory);
                                        _.For<IServiceContext>().Use(serviceContext);
                                        _.For<IRepositoryFactory>().Use(repoFactory);
                                    }
                );
            container.Configure(c =>
                                {
                                    // One cache object is created here and that instance is
                                    // registered.
                                    c.For<IApplicationInstanceCache>().Use(new ApplicationInstanceCache());
                                }
                );
            container.Configure(_ =>
                                {
                                    // Adding the registry runs its constructor, which scans the
                                    // assembly for service implementations.
                                    _.AddRegistry<CoreServiceRegistry>();
                                }
                );
            // Install DataAccessRegistry into this container
            new DataAccessContainerConfigurator().ConfigureContainer(container);
        }
    }
}
