using QuasaRo.Common.Data.Caching;
using QuasaRo.Core.Common.DbEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public interface ILanguageRepository : IIvRepositoryBase
    {
        IList<DbLanguage> GetAll();

        void Create(DbLanguage language);

        DbLanguage Get(int languageId);

        DbLanguage Get(string languageCode);

        void Delete(int id);
    }
}
