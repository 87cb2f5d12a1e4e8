/*
 * Common shape of core services, with context and both factories settable after construction.
 */
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;

namespace QuasaRo.Core.Service
{
    public interface IServiceBase : IService
    {
        /// <summary>
        /// Fully qualified because a plain IServiceContext here would resolve to the obsolete
        /// interface in this namespace.
        /// </summary>
        QuasaRo.Core.Common.Services.IServiceContext ServiceContext { get; set; }

        IRepositoryFactory RepositoryFactory { get; set; }

        IServiceFactory ServiceFactory { get; set; }
    }
}
