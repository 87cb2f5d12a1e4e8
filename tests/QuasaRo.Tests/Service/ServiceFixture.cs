using System.Threading;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Web.Caching;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Security;
using QuasaRo.Core.License;
using QuasaRo.Core.Service;
using QuasaRo.Tests.DataAccess;

namespace QuasaRo.Tests.Service
{
    /// <summary>
    /// The core services as CoreServiceContainerConfigurator wires them, on the data-access
    /// fixture's updated database on the SQL Server stand-in (its "Database" connection string);
    /// services act for the core's administrator.
    /// </summary>
    public sealed class ServiceFixture
    {
        static readonly object Lock = new object();
        static DataAccessFixture _configuredFor;

        public ServiceFixture(DataAccessFixture db)
        {
            lock (Lock)
            {
                if (_configuredFor == db) return;
                // a container as the web host builds it: its base registrations, then the
                // configurator (which installs the data access itself)
                IVObjectFactory.Initialize(x =>
                {
                    x.For<IConfiguration>().Use(new DefaultConfiguration { ConnectionString = db.ConnectionString });
                    x.For<IObjectCache>().Use(HttpRuntimeObjectCache.Default);
                    x.For<IInProcessObjectCache>().Use(HttpRuntimeObjectCache.Default);
                });
                IVObjectFactory.Container.Configure<CoreServiceContainerConfigurator>();
                // the licensing server's address points at 127.0.0.1, where nothing answers
                LicenseActivator.ManagementApiUrl = "http://127.0.0.1:9/";
                // what the web host binds next to the configurator
                IVObjectFactory.Container.Configure(x =>
                {
                    x.For<ILicenseManager>().Use<LicenseManager>().Singleton();
                    x.For<ILicenseActivator>().Use<LicenseActivator>().Singleton();
                });
                _configuredFor = db;
            }
        }

        /// <summary>
        /// A service from the service factory, acting for the core's administrator.
        /// </summary>
        public T Service<T>() where T : IService
        {
            if (!(Thread.CurrentPrincipal is QuasaRoCorePrincipal))
            {
                QuasaRoCorePrincipal.ImpersonateCurrentThread();
            }
            return IVObjectFactory.GetInstance<IServiceFactory>().GetService<T>();
        }
    }
}
