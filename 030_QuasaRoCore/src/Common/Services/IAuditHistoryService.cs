using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// The audit history service.
    /// </summary>
    public interface IAuditHistoryService : IService
    {
        /// <summary>
        /// Retrieve the audit history
        /// </summary>
        /// <param name="request">Information on which history to get.</param>
        /// <returns>
        /// The audit history log, never null.
        /// </returns>
        Task<IList<AuditHistoryData<T>>> GetHistoryAsync<T>(AuditHistoryRequest request) where T : class;
    }
}
