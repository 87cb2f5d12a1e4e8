/*
 * Handles one queued operation with cancellation; the nullable bool allows three outcomes.
 */
using QuasaRo.Abstractions;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.Service.Jobs
{
    public interface IQueueDispatcher
    {
        bool? HandleOperation(DbQueuedOperation queuedOperation, ICancellationToken cancellationToken);
    }
}
