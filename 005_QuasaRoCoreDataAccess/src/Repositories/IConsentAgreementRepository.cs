using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Consent agreement store; EnsureLockedAsync checks the lock state of several agreements at
    /// once.
    /// </summary>
    public interface IConsentAgreementRepository : ICrudRepository<DbConsentAgreement, int>
    {
        /// <summary>
        /// Checks if DbConsentAgreement is locked. And if so, then ReadUncommitted transaction is created.
        /// </summary>
        /// <param name="ids">Ids of DbConsentAgreements</param>
        Task<bool> EnsureLockedAsync(List<int> ids);
    }
}
