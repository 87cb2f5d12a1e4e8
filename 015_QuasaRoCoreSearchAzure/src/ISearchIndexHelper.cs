/*
 * Declares the operations on one named index of one search service. It covers creating the index
 * from a schema string, deleting it and checking that it exists. It also covers batch indexing,
 * search, suggestions, statistics, text analysis and listing indexes, most of them as both
 * awaitable and blocking calls.
 */
using QuasaRo.Common.Data;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaRo.Core.Common.Search;
using QuasaRo.Core.Search.Azure.Data;

namespace QuasaRo.Core.Search.Azure
{
    public interface ISearchIndexHelper
    {
        string ServiceName { get; }
        string IndexName { get; }
        SearchIndexSchemaVersions SearchIndexSchemaVersion { get; }
        Task DeleteIndexAsync();
        void DeleteIndex();
        Task CreateIndexAsync(string schema);
        void CreateIndex(string schema);
        Task<ODataResponse<IndexDocumentResponseItem>> IndexDocumentsAsync<T>(IEnumerable<T> documents) where T : IIndexDocument;
        ODataResponse<IndexDocumentResponseItem> IndexDocuments<T>(IEnumerable<T> documents) where T : IIndexDocument;
        Task<ODataResponse<SearchIndexableAsset>> SearchAsync(SearchRequestBody body);
        Task<ODataResponse<SuggestionItem>> SuggestAsync(AssetsSearchRequest request);
        ODataResponse<SearchIndexableAsset> Search(SearchRequestBody body);
        /// <summary>
        /// Dispose is declared directly rather than by inheriting IDisposable, so a variable of
        /// this interface type cannot appear in a using statement.
        /// </summary>
        void Dispose();
        Task<bool> IndexExistsAsync();
        bool IndexExists();
        Task<IIndexStatistics> GetIndexStatisticsAsync();
        Task<AnalyzeResponse> AnalyzeAsync(string analyzer, string text);
        ListIndexesResponse ListIndexes();
    }
}
