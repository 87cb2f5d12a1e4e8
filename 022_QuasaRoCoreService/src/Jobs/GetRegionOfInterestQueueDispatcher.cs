/*
 * Queue dispatcher whose HandleOperation ignores the queued operation and the cancellation token
 * and returns null for every call.
 */
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.CognitiveService.Azure;
using QuasaRo.Core.DataAccess.Repositories;
using ICancellationToken = QuasaRo.Abstractions.ICancellationToken;

namespace QuasaRo.Core.Service.Jobs
{
    public class GetRegionOfInterestQueueDispatcher : IQueueDispatcher
    {
        public bool? HandleOperation(DbQueuedOperation queuedOperation, ICancellationToken cancellationToken)
        {
            return null;
        }
    }
}
