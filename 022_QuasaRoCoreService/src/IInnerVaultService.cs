/*
 * Adds per-user vault queries to IVaultService, each filtered by a minimum VaultRoles value.
 */
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Services;
using System.Collections.Generic;

namespace QuasaRo.Core.Service
{
    interface IInnerVaultService : IVaultService, IServiceBase
    {
        /// <summary>
        /// The two flags choose whether returned vaults also carry their metadata definitions and
        /// access lists.
        /// </summary>
        IList<Vault> GetVaultsForUser(IUser user, VaultRoles minimumRole, bool populateMetadataDefinitions, bool populateAccessList);

        IDictionary<int, VaultRoles> GetVaultRolesForUser(IUser user, VaultRoles minimumRole);
    }
}
