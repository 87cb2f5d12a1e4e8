/*
 * Returns audit history rows for a requested table after a role check that depends on the table.
 * Consent and agreement tables, including the literal name "MediaItemConsentUserAgreements", need
 * the AgreementsUser role, and every other table needs Administrator. Rows from
 * AuditHistoryRepository are then converted to AuditHistoryData<T>.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;

namespace QuasaRo.Core.Service
{
    class AuditHistoryService : ServiceBase, IAuditHistoryService
    {
        public AuditHistoryService(IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory) : base(serviceContext, serviceFactory, repositoryFactory)
        {
        }
        public async Task<IList<AuditHistoryData<T>>> GetHistoryAsync<T>(AuditHistoryRequest request) where T : class
        {
            var historyType = request.Table;
            if (historyType == nameof(DbConsentUser) ||
                historyType == nameof(DbConsentAgreement) ||
                historyType == nameof(DbConsentUserAgreement) ||
                historyType == "MediaItemConsentUserAgreements" ||
                historyType == nameof(DbMediaItemAgreement) ||
                historyType == nameof(DbAgreement))
            {
                ThrowUnlessRole(QuasaRo.Common.Data.GlobalRoles.AgreementsUser, "User not authorized to access audit history");
            }
            else
            {
                ThrowUnlessRole(QuasaRo.Common.Data.GlobalRoles.Administrator);
            }

            // The role check runs before the repository is queried, so a call that fails the check
            // reads nothing.
            var history = await AuditHistoryRepository.GetHistoryAsync(request);
            return history.Select(a => a.ToAuditHistory<T>()).ToList();
        }
    }
}
