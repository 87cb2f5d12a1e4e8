/*
 * Keeps the asset search indexes in step with the media database by exporting indexable asset
 * data, filling in missing format conversions and download flags, and handing it to an optional
 * search engine. Direct operations (IndexAssets, DeleteAssets, RemoveAssetsInVault) run against
 * both the active and the next index through PerformOperationOnAllIndexes. Queue methods only
 * record operations in the queued-operation repository and trigger the processing job.
 * IndexAllAssets walks the whole table in batches, using state carried in its argument between
 * calls. Every public entry point does nothing when no search engine is registered or it is
 * disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Search;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Lib.Collections;

namespace QuasaRo.Core.Service
{
    internal class SearchService : ServiceBase, IInnerSearchService, QuasaRo.Core.Common.Services.ISearchService
    {
        /// <summary>
        /// Null when no engine is registered, which makes Enabled false.
        /// </summary>
        private readonly IAssetSearchEngine _searchEngine;
        /// <summary>
        /// Ids of formats to include in the index, in a fixed order that EnsureFormatsPopulated
        /// uses for each asset's Conversions array; null when no format is indexable.
        /// </summary>
        private readonly IList<int> _formatsToIndex;
        /// <summary>
        /// Converted format definitions keyed by format id, built from the same list as
        /// _formatsToIndex so every indexed format id has an entry.
        /// </summary>
        private readonly Dictionary<int, MediaFormatBase> _formats;

        public bool Enabled => _searchEngine?.Enabled ?? false;

        public SearchService(IServiceContext serviceContext, IServiceFactory serviceFactory,
            IRepositoryFactory repositoryFactory) : base(serviceContext, serviceFactory, repositoryFactory)
        {
            // TryGetInstance lets the service start without a search engine; all operations then
            // short-circuit on Enabled.
            _searchEngine = IVObjectFactory.TryGetInstance<IAssetSearchEngine>();

            var formatsToIndex = IVObjectFactory.GetInstance<IMediaFormatRepository>().GetIndexableFormats();
            // With no indexable formats both fields stay null and EnsureFormatsPopulated skips its
            // work.
            if (formatsToIndex != null && formatsToIndex.Count > 0)
            {
                _formatsToIndex = formatsToIndex.Select(f => f.Id).ToArray();
                _formats = formatsToIndex.ToDictionary(f => f.Id, f => MediaFormatService.ConvertToFormat(f));
            }
        }

        public virtual void IndexAssets(IList<int> ids)
        {
            if (!Enabled) return;
            if (ids == null || ids.Count == 0) return;

            // The original format id is passed alongside the indexable formats so the export also
            // covers original content.
            var request = new ExportIndexableAssetsRequest(MediaFormatService.OriginalFormat.Id, _formatsToIndex, ids);
            var data = MediaItemRepository.ExportMediaItemIndex(request);
            if (data == null || data.Count == 0)
            {
                Log.Warn("ExportMediaItemIndex returned 0 items for assetId " + ids.Select(i => i.ToString()).Csv()); // Should never happen really,, we found the assets in database
                return;
            }

            // A count mismatch is only logged; the assets that were returned are still indexed.
            if (data.Count > 0 && data.Count != ids.Count)
            {
                Log.Warn($"ExportMediaItemIndex returned {data.Count} but expected {ids.Count}\nIds:{ids.Select(i => i.ToString()).Csv()}\nreturned:{data.Select(i => i.Id.ToString()).Csv()}"); // Should never happen really,, we found the assets in database
            }

            // Conversions and download flags must be filled in before the data reaches the engine,
            // which indexes exactly what it is given.
            EnsureFormatsPopulated(data);
            PopulateCanBeDownloaded(data);
            
            PerformOperationOnAllIndexes("index asset", indexInfo =>
            {
                _searchEngine.IndexAssets(indexInfo, data);
            });


        }

        /// <summary>
        /// Prefers the active index when it has an Id, otherwise falls back to the next index,
        /// which may itself be null.
        /// </summary>
        private SearchIndexInfo GetMostActiveIndex()
        {
            if (!Enabled) return null;

            SearchIndexStatus status = DbApplicationSettingsHelper.SearchIndexStatus;
            SearchIndexInfo indexInfo = status.ActiveIndex;
            if (indexInfo?.Id != null) return status.ActiveIndex;
            return status.NextIndex;
         }

        /// <summary>
        /// Runs the operation on the active index and then on the next one, each in its own
        /// try/catch, so a failure on one index is logged and does not stop the other. Exceptions
        /// are never rethrown, so callers cannot tell whether either call failed.
        /// </summary>
        private void PerformOperationOnAllIndexes(string message, Action<SearchIndexInfo> operation)
        {

            SearchIndexStatus status = DbApplicationSettingsHelper.SearchIndexStatus;
            if (status.ActiveIndex != null)
            {
                try
                {
                    operation(status.ActiveIndex);
                }
                catch (Exception e)
                {
                    Log.Error($"Failed to {message} in active index {status.ActiveIndex.Id}", e);
                }
            }
            if (status.NextIndex != null)
            {
                try
                {
                    operation(status.NextIndex);
                }
                catch (Exception e)
                {
                    Log.Error($"Failed to index asset in next index {status.NextIndex.Id}", e);
                }
            }
        }

        /// <summary>
        /// Indexes one batch of at most size assets into args.IndexInfo and removes index entries
        /// for ids that no longer exist. It returns null when disabled, true for the final batch,
        /// and false when the caller should call again with the same args object. StartId and
        /// LastActiveMediaItemId in args carry progress between calls.
        /// </summary>
        public virtual bool? IndexAllAssets(IndexAssetArgument args, int size, ICancellationToken cancellationToken)
        {
            if (!Enabled) return null;

            if (args.StartId < 0) args.StartId = 0;

            int updatedCount = 0;
            int failedCount = 0;
            cancellationToken.ThrowIfCancellationRequested();
            var request = new ExportIndexableAssetsRequest(MediaFormatService.OriginalFormat.Id, _formatsToIndex, args.StartId, size);
            var data = MediaItemRepository.ExportMediaItemIndex(request);
            // The last exported id bounds the id range checked for deletions.
            int? lastId = data.LastOrDefault()?.Id;
            if (data.Count > 0)
            {
                EnsureFormatsPopulated(data);
                PopulateCanBeDownloaded(data);
                var indexResult = _searchEngine.IndexAssets(args.IndexInfo, data);
                // Failed documents are logged and counted but do not stop the batch.
                updatedCount += indexResult.Documents.Count(r => r.Success);
                var failedToUpdateDocuments = indexResult.Documents.Where(r => !r.Success).ToList();
                if (failedToUpdateDocuments.Count > 0)
                {
                    foreach (var failed in failedToUpdateDocuments)
                    {
                        Log.Error($"Failed to update document {failed.Id}: {failed.StatusCode}: {failed.ErrorMessage}");
                    }
                    failedCount += failedToUpdateDocuments.Count;
                }

                Log.Debug($"Indexed items {args.StartId + 1}-{args.StartId + data.Count}");
            }

            if (lastId.HasValue)
            {
                // This only removes deleted items in this part of the interval
                var deleteList = FindItemsToBeDeleted(data.Select(d => d.Id), args.LastActiveMediaItemId + 1, lastId.Value).ToList();
                if (deleteList.Count > 0)
                {
                    // Deletions are sent in pages of the same batch size.
                    deleteList.Paginate(size, page =>
                    {
                        _searchEngine.DeleteAssets(args.IndexInfo, page);
                        Log.Debug($"Deleted {page.Count} non existing items in range {page[0]}-{page[page.Count - 1]}");
                    });
                }

                // update this after deletions
                args.LastActiveMediaItemId = lastId.Value;
            }

            // A batch shorter than size means the export is exhausted.
            if (data.Count < size)
            {
                // the last batch, remove rest of the interval
                Enumerable.Range(args.LastActiveMediaItemId + 1, size).ToList().Paginate(size, page =>
                {
                    _searchEngine.DeleteAssets(args.IndexInfo, page);
                    Log.Debug($"Deleted (at the end) {page.Count} non existing items in range {page[0]}-{page[page.Count - 1]}");
                });
                Log.Debug($"Indexing completed: Indexed {updatedCount} documents, failed index on {failedCount} documents");
                return true;
            }

            // else return fasle, next item to be indexed
            args.StartId += size;
            return false;
        }

        /// <summary>
        /// Lazily yields each id in min..max, inclusive, that is not present in data. ToDictionary
        /// throws if data holds a duplicate id.
        /// </summary>
        private IEnumerable<int> FindItemsToBeDeleted(IEnumerable<int> data, int min, int max)
        {
            var index = data.ToDictionary(i => i, i => i);
            for (var id = min; id <= max; id++)
            {
                if (!index.ContainsKey(id))
                    yield return id;
            }
        }

        /// <summary>
        /// Gives each asset one conversion per indexed format, in _formatsToIndex order, and fills
        /// in media information for analyzed assets. Conversions that are already present are
        /// reused by format id, and missing ones are created from the version's content reference.
        /// </summary>
        private void EnsureFormatsPopulated(ICollection<IIndexableAsset> data)
        {
            if (data == null || data.Count == 0) return;
            if (_formatsToIndex == null || _formatsToIndex.Count == 0) return;

            foreach (var i in data)
            {
                // Arrays that already have the expected length are assumed complete and are left
                // as they are.
                if (i.Conversions == null || i.Conversions.Length != _formatsToIndex.Count)
                {
                    var conversions = new IIndexableConversion[_formatsToIndex.Count];
                    for (var c = 0; c < _formatsToIndex.Count; c++)
                    {
                        var formatId = _formatsToIndex[c];
                        // SingleOrDefault throws if an asset has two conversions with the same
                        // format id.
                        var item = i.Conversions?.SingleOrDefault(x => x.FormatId == formatId);
                        if (item == null)
                        {
                            var cref = MediaContentService.GetOrCreateMediaVersionContentReference(i.VersionId, formatId);
                            // Null mediainformation if not analyzed yet, it might be analyzed later or
                            // it might actually do not have one
                            item = new IndexableConversion()
                            {
                                FormatId = formatId,
                                MediaInformation = cref.MediaInformation,
                                Path = cref.MediaKeyAndName
                            };
                        }
                        conversions[c] = item;
                    }

                    i.Conversions = conversions;
                }

                // Create media information
                if (i.IsUploadedAndAnalyzed)
                {
                    // Media information is generated only for assets that are uploaded and
                    // analyzed, and only when at least one conversion lacks it.
                    if (i.Conversions.Any(c => c.MediaInformation == null))
                    {
                        var originalCref = MediaContentService.GetOrCreateMediaVersionContentReference(i.VersionId, MediaFormatService.OriginalFormat.Id);
                        // The original's media information is ensured first because each
                        // conversion's information is derived from originalCref.Media.
                        MetadataService.EnsureMediaInformationInOriginalMediaContentReference(originalCref, (CorePublishInfo)null);
                        foreach (var conversion in i.Conversions.Where(c => c.MediaInformation == null))
                        {
                            var cref = MediaContentService.GetOrCreateMediaVersionContentReference(i.VersionId, conversion.FormatId);
                            // The lookup cannot miss, because conversion format ids come from
                            // _formatsToIndex, which has the same keys as _formats.
                            var format = _formats[conversion.FormatId];
                            MediaConversionService.EnsureMediaInformation(cref, format, originalCref.Media);
                            conversion.MediaInformation = cref.MediaInformation;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets CanBeDownloaded from the asset's media storage when the item is a concrete
        /// IndexableAsset with a storage type id. Any other item keeps its current value.
        /// </summary>
        private void PopulateCanBeDownloaded(IList<IIndexableAsset> data)
        {
            if (data == null || data.Count == 0) return;
            foreach (var i in data)
            {
                var indexableAsset = i as IndexableAsset;
                if (indexableAsset?.MediaStorageTypeId != null)
                    i.CanBeDownloaded = MediaStorageService.GetMediaStorage(indexableAsset.MediaStorageTypeId.Value).CanReadBinaryContent();
            }
        }

        /// <summary>
        /// Queues index work in batches of 1000 ids for each existing index and returns one request
        /// id per batch. Example: 2500 ids with both indexes present give 3 batches each, so 6 ids.
        /// mediaItemIds must not be null, since its Count is read to build the log message.
        /// </summary>
        public virtual IList<int> QueueIndexAssets(IList<int> mediaItemIds, int priorityOffset)
        {
            List<int> requestId = new List<int>();
            if (!Enabled) return requestId;
            PerformOperationOnAllIndexes($"queue index {mediaItemIds.Count} assets", (indexId) =>
            {
                const int limit = 1000;
                for (int page = 0; page * limit < mediaItemIds.Count; page++)
                {
                    IList<int> batch = mediaItemIds.Skip(page * limit).Take(limit).ToArray();
                    var rId = AddOperationToQueue(QueuedOperations.Assets, new IndexAssetArgument(indexId)
                    {
                        Assets = batch.ToArray()
                    }, priorityOffset);
                    requestId.Add(rId);
                }
            });


            // The job is triggered even when no index existed and nothing was queued.
            IVObjectFactory.GetInstance<global::QuasaRo.Abstractions.IScheduledJobEngine>().TriggerJob("ProcessQueuedOperationsJob");
            return requestId;
        }

        /// <summary>
        /// Queues one vault-removal operation per existing index, with the vault id carried in
        /// Assets.
        /// </summary>
        public virtual IList<int> QueueDeleteAssetsInVault(int vaultId)
        {
            List<int> requestId = new List<int>();
            if (!Enabled) return requestId;
            PerformOperationOnAllIndexes($"queue deleted assets in vault {vaultId}", (indexId) =>
            {
                var rId = AddOperationToQueue(QueuedOperations.RemoveAssetsInVault, new IndexAssetArgument(indexId)
                {
                    Assets = new[] { vaultId }
                });
                requestId.Add(rId);
            });
            IVObjectFactory.GetInstance<global::QuasaRo.Abstractions.IScheduledJobEngine>().TriggerJob("ProcessQueuedOperationsJob");
            return requestId;
        }

        /// <summary>
        /// Queues a single index-independent operation with the category id carried in Assets. A
        /// failure is logged, and an empty list is then returned.
        /// </summary>
        public virtual IList<int> QueueReindexAssetsInCategory(int categoryId)
        {
            List<int> requestId = new List<int>();
            if (!Enabled) return requestId;
            try
            {
                var rId = AddOperationToQueue(QueuedOperations.ReindexAssetsByCategory, new IndexAssetArgument()
                {
                    Assets = new[] { categoryId }
                });
                requestId.Add(rId);
                // Schedule job on main node to pick up next time it checks for things to do
                IVObjectFactory.GetInstance<global::QuasaRo.Abstractions.IScheduledJobEngine>().TriggerJob("ProcessQueuedOperationsJob");
            }
            catch (Exception e)
            {
                Log.Error($"Failed to queue reindex of all assets of category {categoryId}", e);
            }

            return requestId;
        }

        public virtual void DeleteAssets(List<int> mediaItemIds)
        {
            if (!Enabled) return;
            PerformOperationOnAllIndexes($"delete {mediaItemIds.Count} assets", indexId =>
            {
                _searchEngine.DeleteAssets(indexId, mediaItemIds);
            });
            
        }

        public virtual void RemoveAssetsInVault(int vaultId)
        {
            if (!Enabled) return;
            PerformOperationOnAllIndexes($"delete assets in vault {vaultId}", indexId =>
            {
                _searchEngine.DeleteAssetsInVault(indexId, vaultId);
            });
        }

        /// <summary>
        /// priorityOffset is passed straight to the repository, where it affects the order in which
        /// queued operations are processed.
        /// </summary>
        private int AddOperationToQueue(QueuedOperations operation, IndexAssetArgument arg, int priorityOffset = 0)
        {
            if (arg == null) throw new ArgumentNullException(nameof(arg));
            return QueuedOperationRepository.Create(operation, arg, priorityOffset: priorityOffset);
        }


        public virtual void DeleteOldIndexes(SearchIndexInfo indexInfoToDelete)
        {
            if (!Enabled) return;
            _searchEngine.DeleteIndex(indexInfoToDelete);
        }

        /// <summary>
        /// Finds every asset in the category by querying the most active index and re-exports those
        /// assets to both indexes through IndexAssets. Example: 2100 hits take searches at skip 0,
        /// 1000 and 2000, stopping on the short page of 100, then 9 IndexAssets calls of up to 250
        /// ids.
        /// </summary>
        public virtual void ReindexAssetInCategory(int categoryId)
        {
            if (!Enabled) return;
            Log.Debug($"Re-indexes assets by category id {categoryId}");
            var indexInfo = GetMostActiveIndex();
            if (indexInfo?.Id == null)
            {
                Log.Debug("Reindex not possible, no index found");
                return;
            }

            int skip = 0;

            var data = new List<int>();
            while (true)
            {
                // Only ids are selected, filtered on the categoryId collection containing the
                // category.
                var response = _searchEngine.Search(indexInfo, new AssetsSearchRequest()
                {
                    Select = "id",
                    Top = 1000,
                    Skip = skip,
                    Filter = $"categoryId/any(c: c eq {categoryId})"
                });

                if (response.Value.Count == 0)
                    break;

                var page =response.Value.Select(i => i.Id).ToArray();
                data.AddRange(page);

                // A page shorter than 1000 is the last one, which saves an extra empty query.
                if (page.Length < 1000)
                    break;

                skip += 1000;
            }

            Log.Debug($"Reindex found {data.Count} assets belonging to category {categoryId} to reindex");

            // Re-indexing is split into pages of 250 so each export and engine call stays bounded.
            const int pageSize = 250;
            for (int i = 0; i < data.Count;i += pageSize)
            {
                var page = data.Skip(i).Take(pageSize).ToList();
                Log.Debug($"Indexing assets {i+1}-{i+page.Count}");
                IndexAssets(page);
            }
        }

        /// <summary>
        /// Works like ReindexAssetInCategory but filters on the collectionId collection. Ids come
        /// from the current index contents, so assets not yet indexed are not found.
        /// </summary>
        public virtual void ReindexAssetInCollection(int collectionId)
        {
            if (!Enabled) return;
            Log.Debug($"Re-indexes assets by collection id {collectionId}");
            var indexInfo = GetMostActiveIndex();
            if (indexInfo?.Id == null)
            {
                Log.Debug("Reindex not possible, no index found");
                return;
            }

            int skip = 0;

            var data = new List<int>();
            while (true)
            {
                var response = _searchEngine.Search(indexInfo, new AssetsSearchRequest()
                {
                    Select = "id",
                    Top = 1000,
                    Skip = skip,
                    Filter = $"collectionId/any(c: c eq {collectionId})"
                });

                if (response.Value.Count == 0)
                    break;

                var page = response.Value.Select(i => i.Id).ToArray();
                data.AddRange(page);

                if (page.Length < 1000)
                    break;

                skip += 1000;
            }

            Log.Debug($"Reindex found {data.Count} assets belonging to collection {collectionId} to reindex");

            const int pageSize = 250;
            for (int i = 0; i < data.Count; i += pageSize)
            {
                var page = data.Skip(i).Take(pageSize).ToList();
                Log.Debug($"Indexing assets {i + 1}-{i + page.Count}");
                IndexAssets(page);
            }


        }

        /// <summary>
        /// Queues one collection reindex operation with the collection id carried in Assets. A
        /// failure is logged, and an empty list is then returned.
        /// </summary>
        public virtual IList<int> QueueReindexAssetsInCollection(int collectionId)
        {
            List<int> requestId = new List<int>();
            if (!Enabled) return requestId;
            try
            {
                var rId = AddOperationToQueue(QueuedOperations.ReindexAssetsByCollection, new IndexAssetArgument()
                {
                    Assets = new [] { collectionId}
                });
                requestId.Add(rId);
                // Schedule job on main node to pick up next time it checks for things to do
                IVObjectFactory.GetInstance<global::QuasaRo.Abstractions.IScheduledJobEngine>().TriggerJob("ProcessQueuedOperationsJob");
            }
            catch (Exception e)
            {
                Log.Error($"Failed to queue reindex of all assets of collection {collectionId}", e);
            }
            return requestId;
        }
    }
}
