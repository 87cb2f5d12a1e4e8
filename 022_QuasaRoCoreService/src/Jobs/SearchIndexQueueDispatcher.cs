/*
 * Runs queued search-index operations, choosing the work from the operation kind stored on the
 * row. Most kinds deserialize an id list from the JSON argument, pass each id to the search
 * service and report true. The full-reindex kind indexes in batches into a target index and writes
 * its progress back into the queued operation. Once the next index is complete, it promotes that
 * index to active and queues removal of the index it replaced, which RemovePreviousIndex later
 * deletes. Unknown kinds and stale index targets return null.
 */
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Serialization;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;
using System;
using System.Collections.Generic;

namespace QuasaRo.Core.Service.Jobs
{
    public class SearchIndexQueueDispatcher : IQueueDispatcher
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SearchIndexQueueDispatcher));
        /// <summary>
        /// Resolved when the dispatcher is created. The two services below are instead resolved on
        /// first use and then cached.
        /// </summary>
        private readonly IDbApplicationSettingsHelper _dbApplicationSettingsHelper = IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>();

        private ISearchService _searchService;
        private ISearchService SearchService => _searchService ?? (_searchService = IVObjectFactory.GetInstance<ISearchService>());

        private IQueuedOperationRepository _queuedOperationRepository;
        private IQueuedOperationRepository QueuedOperationRepository => _queuedOperationRepository ?? (_queuedOperationRepository = IVObjectFactory.GetInstance<IQueuedOperationRepository>());

        /// <summary>
        /// Returns true when the work is done, and null when the operation is unknown or aimed at
        /// an index that is neither active nor next. Otherwise it returns whatever the full reindex
        /// returned.
        /// </summary>
        public bool? HandleOperation(DbQueuedOperation queuedOperation, ICancellationToken cancellationToken)
        {

            switch (queuedOperation.Operation)
            {
                case QueuedOperations.Assets:
                    var indexAssetArgument = JsonConverter.Default.Deserialize<IndexAssetArgument>(queuedOperation.Argument);
                    // The first id is read only when exactly one is present, so an empty array
                    // logs "0 assets".
                    Log.Debug($"Indexing {(indexAssetArgument.Assets.Length == 1 ? $" asset {indexAssetArgument.Assets[0]}" : $"{indexAssetArgument.Assets.Length} assets")}");
                    SearchService.IndexAssets(indexAssetArgument.Assets);
                    return true;

                // The ids in Assets are vault ids (SearchService.QueueDeleteAssetsInVault puts them there).
                case QueuedOperations.RemoveAssetsInVault:
                    var removeAssetArgument = JsonConverter.Default.Deserialize<IndexAssetArgument>(queuedOperation.Argument);
                    foreach (var vaultId in removeAssetArgument.Assets)
                    {
                        Log.Debug($"Removing assets in vault {vaultId}");
                        SearchService.RemoveAssetsInVault(vaultId);
                    }

                    return true;

                case QueuedOperations.ReindexAssetsByCategory:
                    // The same argument type carries category ids here and collection ids in the
                    // next case.
                    var categoryReindexArgument = JsonConverter.Default.Deserialize<IndexAssetArgument>(queuedOperation.Argument);
                    foreach (var categoryId in categoryReindexArgument.Assets)
                    {
                        Log.Debug($"Reindexing assets in category {categoryId}");
                        SearchService.ReindexAssetInCategory(categoryId);
                    }

                    return true;

                case QueuedOperations.ReindexAssetsByCollection:
                    var collectionReindexArgument = JsonConverter.Default.Deserialize<IndexAssetArgument>(queuedOperation.Argument);
                    foreach (var collectionId in collectionReindexArgument.Assets)
                    {
                        Log.Debug($"Reindexing assets in collection {collectionId}");
                        SearchService.ReindexAssetInCollection(collectionId);
                    }

                    return true;

                case QueuedOperations.AllAssets:
                    var indexStatusArgument = new IndexAssetArgument();
                    // A blank argument falls back to a default argument. A missing IndexInfo is
                    // then built from IndexId, with 0 and null for its other values.
                    if (!string.IsNullOrWhiteSpace(queuedOperation.Argument))
                    {
                        indexStatusArgument = JsonConverter.Default.Deserialize<IndexAssetArgument>(queuedOperation.Argument);
                    }

                    if(indexStatusArgument.IndexInfo == null)
                    {
                        indexStatusArgument.IndexInfo = new Common.Data.SearchIndexInfo(indexStatusArgument.IndexId, 0, null);
                    }

                    var status = _dbApplicationSettingsHelper.SearchIndexStatus;
                    // Stops a reindex into an index that is no longer current: the target must
                    // match either the active or the next index.
                    if (status.ActiveIndex?.Id != indexStatusArgument.IndexInfo.Id && status.NextIndex?.Id != indexStatusArgument.IndexInfo.Id)
                    {
                        Log.Debug($"Index {indexStatusArgument.IndexInfo.Id} is not an active index. Queue job cancelled");
                        return null;
                    }

                    var result = SearchService.IndexAllAssets(indexStatusArgument, ApplicationSettings.Instance.SearchIndexBatchSize, cancellationToken);

                    // Progress is written onto the operation before the result is checked, so a
                    // partial run keeps its state in the argument.
                    queuedOperation.Started = DateTime.UtcNow;
                    queuedOperation.Argument = indexStatusArgument.ToJson(); //Save progress
                    if (result != true)
                    {
                        return result;
                    }

                    status = _dbApplicationSettingsHelper.SearchIndexStatus;
                    // Only a finished next index is promoted. For example, with A as previous, B
                    // as active and C as next, finishing C deletes A, moves B to previous, makes C
                    // active with its activation time and clears next.
                    if (status.NextIndex != null && status.NextIndex.Id == indexStatusArgument.IndexInfo.Id)
                    {
                        if (status.PreviousIndex != null)
                        {
                            SearchService.DeleteOldIndexes(status.PreviousIndex);
                        }

                        status.PreviousIndex = status.ActiveIndex;
                        status.ActiveIndex = status.NextIndex;
                        status.ActiveIndex.Activated = DateTime.UtcNow;

                        status.NextIndex = null;
                        _dbApplicationSettingsHelper.SearchIndexStatus = status;

                        // The replaced index stays as previous until this follow-up operation,
                        // created with a time one hour ahead, deletes it through
                        // RemovePreviousIndex.
                        QueuedOperationRepository.Create(QueuedOperations.RemovePreviousIndex, null, DateTime.UtcNow.AddHours(1));
                    }

                    return true;

                case QueuedOperations.RemovePreviousIndex:
                    RemovePreviousIndex();
                    return true;
            }

            return null;
        }

        /// <summary>
        /// Deletes and clears the previous index recorded in the stored status. A null status is
        /// logged as an error and a missing previous index is ignored, and in both cases nothing is
        /// saved.
        /// </summary>
        private void RemovePreviousIndex()
        {
            var status = _dbApplicationSettingsHelper.SearchIndexStatus;
            if (status == null)
            {
                Log.Error("Cannot remove previous index, status is null. Aborting operation RemovePreviousIndex");
                return;
            }

            if (status.PreviousIndex == null)
            {
                Log.Debug("Previous index is not set. Ignoring operation RemovePreviousIndex");
                return;
            }

            SearchService.DeleteOldIndexes(status.PreviousIndex);
            status.PreviousIndex = null;
            _dbApplicationSettingsHelper.SearchIndexStatus = status;
        }
    }
}
