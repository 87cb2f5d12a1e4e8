using System;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.DataAccess;
using StructureMap;

namespace QuasaRo.Core.DataAccess
{
    /// <summary>
    /// Instantine IDbApplicationSettingsHelper singleton (so it can keep queried objects in cache to be resued across HTTP threads)
    /// </summary>
    public class ApplicationSettingsHelperConfigurator : IContainerConfigurator
    {
        /// <inheritdoc />
        public void ConfigureContainer(IContainer container)
        {
            // A null container is rejected up front, before Configure is reached.
            if (container == null)
                throw new ArgumentNullException(nameof(container));

            // The factory lambda runs once per container; with Singleton every later resolve gets
            // that same helper instance.
            container.Configure(
                a => a.For<IDbApplicationSettingsHelper>()
                    .Use(() => new DbApplicationSettingsHelper())
                    // this is important! applications usually create a different container instance per HTTP request.
                    // we need to ensure these objects will be reused!
                    .Singleton()
            );
        }
    }
}
