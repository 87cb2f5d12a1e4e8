/*
 * Data patch version 47 gets the published media content repository from the object factory and
 * asks it to unify the registered publishing sources.
 */
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.DataAccess.Repositories;

namespace QuasaRo.Core.DataAccess.DataPatches
{
    internal class UnifyPublishingSourcesDataPatch : IDataPatch
    {
        public int Version => 47;

        public void Apply(IDataPatchLogger logger)
        {
            var repo = IVObjectFactory.GetInstance<IPublishedMediaContentRepository>();
            repo.UnifyRegisteredPublishingSources();
        }
    }
}
