using System.Threading.Tasks;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using Microsoft.OData.UriParser;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// Lists, deletes and retries queued operations.
    /// </summary>
    public interface IQueuedOperationService : IService
    {
        /// <summary>
        /// Get all queued operations that match the search criteria
        /// </summary>
        /// <returns></returns>
        Task<ODataResponse<QueuedOperation>> Query(ODataUriParser parser);

        /// <summary>
        /// Removes the queued operation with this id.
        /// </summary>
        Task DeleteAsync(int id);

        /// <summary>
        /// Retry a failed queued operation, only valid for failed operations
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        Task RetryAsync(int id);
    }
}
