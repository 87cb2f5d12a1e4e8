using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Audit history store; besides CRUD it deletes by request filter, in bulk or per record.
    /// </summary>
    public interface IAuditHistoryRepository : ICrudRepository<DbAuditHistory, int>
    {
        /// <summary>
        /// Delete audit history based on given request. May throw exceptions on 
        /// invalid request arguments.
        /// </summary>
        Task CleanupAsync(AuditHistoryRequest request);

        /// <summary>
        /// Get audit histories based on given request. May throw exceptions on 
        /// invalid request arguments.
        /// </summary>
        Task<IList<DbAuditHistory>> GetHistoryAsync(AuditHistoryRequest request);

        /// <summary>
        /// Delete audit history directly from database using direct query instead of 
        /// n select queries one for each log history item.
        /// </summary>
        void DeleteMatchingRecords(AuditHistoryRequest request);
        /// <summary>
        /// Same bulk delete, run on the given context so it can take part in the caller's unit of
        /// work.
        /// </summary>
        void DeleteMatchingRecords(IVContext ctx, AuditHistoryRequest request);
    }
}
