/*
 * Declares search index operations on assets by id list, vault, category or collection; each scope
 * has a Queue variant returning an int list and a direct variant returning nothing, and only
 * IndexAllAssets returns a nullable bool and takes cancellation.
 */
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Common.Services;
using System.Collections.Generic;
using QuasaRo.Abstractions;

namespace QuasaRo.Core.Common.Services
{
    public interface ISearchService : IService
    {
        /// <summary>
        /// The only queue method that takes a priority offset with the ids.
        /// </summary>
        IList<int> QueueIndexAssets(IList<int> mediaItemIds, int priorityOffset);
        IList<int> QueueDeleteAssetsInVault(int vaultId);
        IList<int> QueueReindexAssetsInCategory(int categoryId);

        void DeleteAssets(List<int> mediaItemIds);

        void IndexAssets(IList<int> ids);

        void RemoveAssetsInVault(int vaultId);

        bool? IndexAllAssets(IndexAssetArgument indexAssetArgument, int size, ICancellationToken cancellationToken);

        void DeleteOldIndexes(SearchIndexInfo indexInfoToDelete);

        void ReindexAssetInCategory(int categoryId);

        IList<int> QueueReindexAssetsInCollection(int collectionId);

        void ReindexAssetInCollection(int collectionId);
    }
}
