using QuasaRo.Core.Common.DbEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public interface IContentHashRepository : IIvRepositoryBase
    {
        int EnsureContentHash(long contentLength, string hash);
    }
}
