using QuasaRo.Common.Data;
using QuasaRo.Common.Services;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// Extends the interface of the same name in QuasaRo.Common.Services with core-only
    /// operations.
    /// </summary>
    public interface IVaultService : QuasaRo.Common.Services.IVaultService
    {
        /// <summary>
        /// Resolves the roles a user holds on one vault.
        /// </summary>
        VaultRoles GetVaultAccessForUser(IUser user, int vaultId);

        void CleanUpDeletedVaults();
    }
}
