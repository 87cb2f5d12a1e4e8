using System.Threading.Tasks;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Search;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// The Asset Services.
    /// </summary>
    public interface IAssetService : IService
    {
        /// <summary>
        /// Do a search for assets based on a given parameter on the configured search engine.
        /// </summary>
        /// <param name="request">The request search engine request for assets.</param>
        /// <returns>the response from the search engine</returns>
        Task<ODataResponse<Asset>> SearchAsync(AssetsSearchRequest request);

        /// <summary>
        /// Do a suggestion search for a string based on a given parameter on the configured search
        /// engine.
        /// </summary>
        /// <param name="request">The request to suggest asset.</param>
        /// <returns>the response from the search engine</returns>
        Task<ODataResponse<Suggestion>> SuggestAsync(AssetsSearchRequest request);

        /// <summary>
        /// Check if search is enabled for QuasaRo.
        /// </summary>
        /// <returns>
        /// True if  search is enabled otherwise false.
        /// </returns>
        bool SearchEnabled();
    }
}
