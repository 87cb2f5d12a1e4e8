using QuasaRo.Core.Common.DbEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public interface IPublishDetailsRepository : IStoreRepository<DbPublishDetails>
    {
        IList<DbPublishDetails> GetByPublishedMediaContentReferenceId(string publishedMediaContentReferenceId);
    }
}
