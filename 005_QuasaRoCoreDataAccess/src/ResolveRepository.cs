/*
 * Gives static access to the media content repository, resolving it from IVObjectFactory on each
 * read.
 */
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Common.Lib.StructureMap;

namespace QuasaRo.Core.DataAccess
{
    public static class ResolveRepository
    {
        public static IMediaContentRepository MediaContent
        {
            get { return IVObjectFactory.GetInstance<IMediaContentRepository>(); }
        }
    }
}
