using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.DbEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public interface IMetadataRepository : IIvRepositoryBase
    {
        IList<DbMetadata> Get(int versionId);

        DbMetadata Get(int versionId, int metadataDefinitionId);

        IList<DbMetadata> GetByLanguage(int versionId, int? languageId);

        IList<DbMetadata> GetByMetadataDefinition(int versionId, int metadataDefinitionId);

        void Create(DbMetadata dbMetadata);

        void Update(DbMetadata dbMetadata);

        void Delete(DbMetadata dbMetadata);

        IList<DbMetadata> GetMetadata(IList<int> versionId);

        Dictionary<int, List<DbMetadata>> GetMetadataDictionary(IEnumerable<int> mediaVersionsToGet, IEnumerable<int> metadataDefinitionsToGet, int? languageId);

        void SaveMetadata(IList<DbMetadata> metadata);

        IList<DbMetadata> GetByMetadataType(int versionId, MetadataDefinitionTypes metadataDefinitionType);

        IList<T> GetByStorageAndFormat<T>(int mediaStorageTypeId, int mediaFormatId, int metadataDefinitionId) where T : DbMetadata;
    }
}
