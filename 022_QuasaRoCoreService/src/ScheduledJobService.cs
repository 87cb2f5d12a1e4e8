/*
 * Lists scheduled jobs to callers with the Contributor role by mapping every stored job record to
 * its ScheduledJob form.
 */
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Services;
using IServiceFactory = QuasaRo.Common.Services.IServiceFactory;
using IScheduledJobService = QuasaRo.Common.Services.IScheduledJobService;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.Lib;

namespace QuasaRo.Core.Service
{
    internal class ScheduledJobService : ServiceBase, IScheduledJobService
    {
        public ScheduledJobService( IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory )
            : base(serviceContext, serviceFactory, repositoryFactory) {
        }

        #region Implementation of IScheduledJobService

        /// <summary>
        /// Loads all records in one call with no filtering or paging, keeping whatever order the
        /// repository returns.
        /// </summary>
        public virtual IList<ScheduledJob> GetJobs() {
            ThrowUnlessRole( GlobalRoles.Contributor );
            return ScheduledJobRepository.GetAll().Select( s => s.ToScheduledJob() ).ToList();
        }

        #endregion
    }
}
