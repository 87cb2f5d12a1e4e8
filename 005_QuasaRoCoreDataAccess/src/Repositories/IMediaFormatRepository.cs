using QuasaRo.Common.Data.Caching;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public interface IMediaFormatRepository : IStoreRepository<DbMediaFormat>
    {
        DbMediaFormat Find(DbMediaFormat format);

        List<DbMediaFormat> GetAllUserMediaFormats();

        void CleanUpDeletedContent();

        List<DbMediaFormat> GetAll(DateTime? modifiedSince);

        bool FormatHasMediaContentReferences(int formatId);

        IList<DbMediaFormat> GetIndexableFormats();
    }
}
