/*
 * Lets callers query queued operations through OData, delete them, or mark them for another
 * attempt; deleting and retrying require the Contributor role.
 */
using System.Linq;
using System.Threading.Tasks;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Services;
using IServiceFactory = QuasaRo.Common.Services.IServiceFactory;
using QuasaRo.Core.DataAccess;
using Microsoft.OData.UriParser;

namespace QuasaRo.Core.Service
{
    internal class QueuedOperationService : ServiceBase, IQueuedOperationService
    {
        public QueuedOperationService( IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory )
            : base(serviceContext, serviceFactory, repositoryFactory) {
        }


        #region Implementation of IQueuedOperationService

        /// <summary>
        /// Reading needs no role. Count is the number of items this query returned, not a separate
        /// total. With no results, Count stays 0 and Value keeps its initial value.
        /// </summary>
        public virtual async Task<ODataResponse<QueuedOperation>> Query( ODataUriParser parser ) {
            var response = new ODataResponse<QueuedOperation> {
                Count = 0
            };
            var result = await QueuedOperationRepository.QueryAsync( parser );
            if ( result.Value.Any() ) {
                response.Value = result.Value.Select( d => d.ToQueuedOperation() ).ToList();
                response.Count = result.Value.Count;
            }
            return response;
        }

        public virtual async Task DeleteAsync( int id ) {
            ThrowUnlessRole( GlobalRoles.Contributor );
            await QueuedOperationRepository.DeleteAsync( id );
        }

        public virtual async Task RetryAsync( int id ) {
            ThrowUnlessRole( GlobalRoles.Contributor );
            var dbOp = await QueuedOperationRepository.GetByIdAsync( id );
            if ( dbOp == null ) {
                return;
            }
            // Clearing the Started mark and saving it is the whole retry step. An id that matches
            // nothing returns without error.
            dbOp.Started = null;
            await QueuedOperationRepository.UpdateAsync( dbOp );
        }
    }
    #endregion
}
