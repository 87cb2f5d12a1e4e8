using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Common.Search
{
    /// <summary>
    /// The asset search engine interface.
    /// </summary>
    public interface IAssetSearchEngine
    {
        /// <summary>
        /// The search in a search engine.
        /// </summary>
        /// <param name="indexInfo">The index info.</param>
        /// <param name="request">The request.</param>
        /// <returns>Returns an odata response</returns>
        Task<ODataResponse<IIndexableAsset>> SearchAsync(SearchIndexInfo indexInfo, AssetsSearchRequest request);

        /// <summary>
        /// Does the same work as SearchAsync, but blocks the caller.
        /// </summary>
        ODataResponse<IIndexableAsset> Search(SearchIndexInfo indexInfo, AssetsSearchRequest request);

        /// <summary>
        /// Returns search text suggestions for the request instead of assets.
        /// </summary>
        Task<ODataResponse<ISuggestionItem>> SuggestAsync(SearchIndexInfo indexInfo, AssetsSearchRequest request);

        /// <summary>
        /// The index assets.
        /// </summary>
        /// <param name="indexInfo">The index info.</param>
        /// <param name="asset">The asset.</param>
        Task IndexAssetAsync(SearchIndexInfo indexInfo, IIndexableAsset asset);

        /// <summary>
        /// Sets the connection string.
        /// </summary>
        string ConnectionString { set; }
        
        /// <summary>
        /// Gets a value indicating whether the search engine is enabled.
        /// </summary>
        bool Enabled { get; }

        /// <summary>
        /// Gets the description.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// The delete asset.
        /// </summary>
        /// <param name="indexInfo">The index info.</param>
        /// <param name="id">The id.</param>
        Task DeleteAssetAsync(SearchIndexInfo indexInfo, int id);

        /// <summary>
        /// Indexes a batch of assets in one call and reports the outcome in the returned response.
        /// </summary>
        Task<IndexOperationResponse> IndexAssetsAsync(SearchIndexInfo indexInfo, IList<IIndexableAsset> assets);

        /// <summary>
        /// Does the same work as IndexAssetsAsync, but blocks the caller.
        /// </summary>
        IndexOperationResponse IndexAssets(SearchIndexInfo indexInfo, IList<IIndexableAsset> indexableAssets);

        /// <summary>
        /// Removes several assets by id from the index described by indexInfo.
        /// </summary>
        void DeleteAssets(SearchIndexInfo indexInfo, IList<int> ids);

        /// <summary>
        /// Removes every indexed asset that belongs to the given vault.
        /// </summary>
        void DeleteAssetsInVault(SearchIndexInfo indexInfo, int vaultId);

        /// <summary>
        /// The index exists.
        /// </summary>
        /// <param name="indexInfo">The index info.</param>
        /// <returns>
        /// true if index exists otherwise false.
        /// </returns>
        bool IndexExists(SearchIndexInfo indexInfo);

        /// <summary>
        /// Does the same work as IndexExists, but without blocking.
        /// </summary>
        Task<bool> IndexExistsAsync(SearchIndexInfo indexInfo);

        /// <summary>
        /// The ensure index exists.
        /// </summary>
        /// <param name="indexInfo">The index info.</param>
        void EnsureIndexExists(SearchIndexInfo indexInfo);

        /// <summary>
        /// Does the same work as EnsureIndexExists, but without blocking.
        /// </summary>
        Task EnsureIndexExistsAsync(SearchIndexInfo indexInfo);

        /// <summary>
        /// Remove the specified index.
        /// </summary>
        /// <param name="indexInfo">The index to delete.</param>
        Task DeleteIndexAsync(SearchIndexInfo indexInfo);

        /// <summary>
        /// Reports the document count and storage size of the index.
        /// </summary>
        Task<IIndexStatistics> GetStatisticsAsync(SearchIndexInfo indexInfo);
        
        /// <summary>
        /// The get schema version.
        /// </summary>
        /// <returns>
        /// The schema version.
        /// </returns>
        int GetSchemaVersion();

        /// <summary>
        /// List all index specific to this search engine.
        /// </summary>
        /// <param name="indexVersion">Index version</param>
        /// <returns>
        /// All indexes that the engine handles.
        /// </returns>
        IList<IAssetSearchEngineIndex> ListIndexes(int indexVersion);

        /// <summary>
        /// Delete an index.
        /// </summary>
        /// <param name="indexInfo">The name of the index to delete.</param>
        void DeleteIndex(SearchIndexInfo indexInfo);
        
        /// <summary>
        /// Update info about a specific index.
        /// </summary>
        bool UpdateIndexInfoConfig(SearchIndexInfo info);
    }
}
