/*
 * Client side of the vault service. Each method forwards to the inherited Post with an operation
 * name and a payload: a query, an id, a vault with its save options, or skip and take for paging.
 */
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using System.Collections.Generic;

namespace QuasaRo.Client.Rest
{
    internal class VaultServiceClientProxy : ServiceClientProxyBase, IVaultService
    {
        public VaultServiceClientProxy(QuasaRoClientOptions options, IAuthTokenUtil authUtil) : base(options, authUtil)
        {
        }

        public List<Vault> Find(VaultQuery query)
        {
            return Post<List<Vault>>("Find", query);
        }

        public void Delete(int vaultId)
        {
            Post("Delete", vaultId);
        }

        public Vault Save(Vault vault, VaultServiceSaveOptions options)
        {
            // vault and options are wrapped in one anonymous payload, so the payload member names
            // follow these parameter names.
            return Post<Vault>("Save", new { vault, options });
        }

        public List<VaultStatistics> FindStatistics(VaultStatisticsQuery query)
        {
            return Post<List<VaultStatistics>>("FindStatistics", query);
        }

        public IList<Vault> GetDeletedVaults(int skip, int take)
        {
            // Paged like the deleted-version listing: skip and take go through unchecked as a
            // two-member payload.
            return Post<IList<Vault>>("GetDeletedVaults", new { skip, take });
        }

        public void UndeleteVault(int id)
        {
            Post("UndeleteVault", id);
        }
    }
}
