/*
 * Vault operations: search with a VaultQuery, delete by id, save, statistics lookup, and paging
 * and restoring deleted vaults.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using Vault = QuasaRo.Common.Data.Vault;

namespace QuasaRo.Common.Services
{
    public interface IVaultService : IService
    {
        List<Vault> Find(VaultQuery query);

        void Delete(int vaultId);

        /// <summary>
        /// Options combine VaultServiceSaveOptions flags choosing the parts to write, e.g. All (7)
        /// selects every part.
        /// </summary>
        Vault Save(Vault vault, VaultServiceSaveOptions options);

        List<VaultStatistics> FindStatistics(VaultStatisticsQuery query);

        IList<Vault> GetDeletedVaults(int skip, int take);

        void UndeleteVault(int id);
    }
}
