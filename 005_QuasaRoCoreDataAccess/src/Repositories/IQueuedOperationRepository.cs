/*
 * Declares storage for queued operations keyed by int: beyond CRUD it fetches the next update
 * within a timeout, creates an operation with optional argument, start time, delay flag and
 * priority offset, counts updates and answers OData queries.
 */
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using Microsoft.OData.UriParser;
using System;
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public interface IQueuedOperationRepository:ICrudRepository<DbQueuedOperation,int>
    {
        DbQueuedOperation GetNextUpdate(TimeSpan timeout);
        int Create(QueuedOperations operation,
            object argument=null,
            DateTime? started=null,
            bool? delayed=null,
            int priorityOffset=0);
        Task<int> GetNoOfUpdatesAsync();
        Task<ODataResponse<DbQueuedOperation>> QueryAsync(ODataUriParser parser);
    }
}
