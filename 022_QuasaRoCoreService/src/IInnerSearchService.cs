using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Service
{
    /// <summary>
    /// The search service contract as the services of the kernel reach it through the service factory.
    /// </summary>
    internal interface IInnerSearchService : ISearchService, IServiceBase
    {
    }
}
