/*
 * Adds a CachedRepositoryRegistry, built from the assembly containing SmallMediaRepository and the
 * IRepository type, to the given StructureMap container.
 */
using System;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Common.Lib.StructureMap;
using StructureMap;
using StructureMap.Configuration.DSL;

namespace QuasaRo.Core.Storage.SmallMediaStorage
{
    public class SmallMediaStorageConfigurator : IContainerConfigurator
    {
        [System.CLSCompliant(false)]
        public void ConfigureContainer(IContainer container)
        {
            // A null container throws before anything is registered.
            if (container == null)
                throw new ArgumentNullException("container");

            container.Configure(x => x.AddRegistry(new CachedRepositoryRegistry(typeof(SmallMediaRepository).Assembly, typeof(IRepository))));
        }
    }
}
