using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.DbEntities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public interface IVaultRepository : IIvRepositoryBase
    {
        IList<DbVault> GetAll();

        void Create(DbVault vault);

        void Delete(int vaultId);

        void UpdateVault(DbVault vault);

        IList<DbVaultAccess> GetAllVaultAccess();

        void AddVaultAccess(DbVaultAccess vaultAccess);

        void UpdateVaultAccess(int vaultId, IList<DbVaultAccess> list);

        void UpdateVaultMetadataDefinitions(int vaultId, IList<DbVaultMetadataDefinition> list);

        IList<int> GetVaultIdsForMediaItems(IList<int> mediaItemIds);

        bool IsMetadataDefinitionUsedByAnyVault(int metadataDefinitionsId);

        VaultStatistics GetStatistics(int vaultId);

        IList<DbVault> GetDeletedVaults(int skip, int take);

        void UndeleteVault(int id);

        void CleanUpDeletedVaults();
    }
}
