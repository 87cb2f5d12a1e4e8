/*
 * Administration page for the asset search engine and its three index slots, Previous, Active and
 * Next, whose state is kept in DbApplicationSettingsHelper.SearchIndexStatus. Each action reads
 * that status, changes it and writes the whole object back, and that write is what persists the
 * change. BuildNewIndex fills the Next slot, creates the index and queues a full reindex.
 * PromoteIndex and DemoteIndex rotate the slots. Other actions delete indexes, clear slots, queue
 * a reindex or switch search off. Index builds the view model from the stored status plus live
 * data from the engine and the queued operation table.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Search;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Search.Azure;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
  public class SearchEngineViewModel
  {
    public string SearchEngineType { get; set; }
    public string Description { get; set; }

    public bool Enabled { get; set; }
    public List<DbQueuedOperation> QueuedIndexUpdates { get; set; }
    public IList<DbMediaFormat> IndexableFormats { get; set; }
    public IndexStatus PreviousIndex { get; set; }

    public IndexStatus ActiveIndex { get; set; }

    public IndexStatus NextIndex { get; set; }

    public int SearchEngineIndexSchemaVersion { get; set; }

    public IList<IAssetSearchEngineIndex> Indexes { get; set; }

    public bool SearchDisabled { get; set; }
  }

  /// <summary>
  /// Pairs a slot's stored SearchIndexInfo with what the engine reports about it; Created and
  /// Statistics keep their defaults unless the engine is enabled.
  /// </summary>
  public class IndexStatus
  {
    public global::QuasaRo.Core.Common.Data.SearchIndexInfo Info { get; set; }
    public bool Created { get; set; }
    public IIndexStatistics Statistics { get; set; }
    public IndexTypes IndexType { get; set; }
  }

  public class DeleteIndexInfoViewModel
  {
    public IndexTypes IndexType { get; set; }
  }

  public class DeleteIndexViewModel
  {
    public int IndexId { get; set; }
  }

  public class SearchEngineController : UtilityController
  {
    public async Task<ActionResult> Index()
    {
      var model = new SearchEngineViewModel();

      var assetSearchEngine = IVObjectFactory.GetInstance<IAssetSearchEngine>();
      var mediaFormatRepository = IVObjectFactory.GetInstance<IMediaFormatRepository>();
      var searchIndexStatus = DbApplicationSettingsHelper.SearchIndexStatus;

      // A slot gets an IndexStatus only when the stored status holds an index for it; empty slots
      // stay null in the model.
      if (searchIndexStatus.PreviousIndex != null)
      {
        model.PreviousIndex = new IndexStatus
        {
          Info = searchIndexStatus.PreviousIndex,
          IndexType = IndexTypes.Previous
        };
      }

      if (searchIndexStatus.ActiveIndex != null)
      {
        model.ActiveIndex = new IndexStatus
        {
          Info = searchIndexStatus.ActiveIndex,
          IndexType = IndexTypes.Active
        };
      }

      if (searchIndexStatus.NextIndex != null)
      {
        model.NextIndex = new IndexStatus
        {
          Info = searchIndexStatus.NextIndex,
          IndexType = IndexTypes.Next
        };
      }

      model.SearchDisabled = searchIndexStatus.SearchDisabled;

      // Without a registered search engine, the model carries only the slot info, SearchDisabled
      // and the queue.
      if (assetSearchEngine != null)
      {
        model.SearchEngineType = assetSearchEngine.GetType().Name;
        model.SearchEngineIndexSchemaVersion = assetSearchEngine.GetSchemaVersion();
        model.Description = assetSearchEngine.Description;
        model.Enabled = assetSearchEngine.Enabled;
        model.IndexableFormats = mediaFormatRepository.GetIndexableFormats();

        // The engine is asked about existence and statistics only when it is enabled, with each
        // call awaited in turn, slot by slot.
        if (model.Enabled)
        {

          if (model.PreviousIndex != null)
          {
            model.PreviousIndex.Created = await assetSearchEngine.IndexExistsAsync(model.PreviousIndex.Info);
            model.PreviousIndex.Statistics = await assetSearchEngine.GetStatisticsAsync(model.PreviousIndex.Info);
          }

          if (model.ActiveIndex != null)
          {
            model.ActiveIndex.Created = await assetSearchEngine.IndexExistsAsync(model.ActiveIndex.Info);
            model.ActiveIndex.Statistics = await assetSearchEngine.GetStatisticsAsync(model.ActiveIndex.Info);
          }

          if (model.NextIndex != null)
          {
            model.NextIndex.Created = await assetSearchEngine.IndexExistsAsync(model.NextIndex.Info);
            model.NextIndex.Statistics = await assetSearchEngine.GetStatisticsAsync(model.NextIndex.Info);
          }
        }

        // Lists the indexes the engine knows for its current schema version, whether or not a slot
        // refers to them.
        model.Indexes = assetSearchEngine.ListIndexes(assetSearchEngine.GetSchemaVersion());
      }

      // Reuses the queued operation page's loader, so API keys in the arguments are masked here as
      // well.
      model.QueuedIndexUpdates = await QueuedOperationController.GetMaskedQueuedOperationsAsync();

      return View(model);
    }

    public async Task<ActionResult> QueueReindex(int indexId)
    {
      // GetIndexInfo throws when the id matches no slot, so only indexes held in a slot can be
      // reindexed.
      var info = GetIndexInfo(indexId);

      var q = IVObjectFactory.GetInstance<IQueuedOperationRepository>();
      // Queues an AllAssets operation at priority 1000 whose argument names the target index;
      // unlike BuildNewIndex, no job is triggered here.
      await q.CreateAsync(new DbQueuedOperation
                          {
                            Operation = Common.Data.QueuedOperations.AllAssets,
                            Priority = 1000,
                            Argument = new IndexAssetArgument(info).ToJson()

                          });

      return RedirectToAction("Index");
    }

    public ActionResult TriggerProcessQueue()
    {
      IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob("ProcessQueuedOperationsJob");
      return RedirectToAction("Index");
    }

    public async Task<ActionResult> ClearProcessQueue()
    {
      await IVObjectFactory.GetInstance<IQueuedOperationRepository>().DeleteAllAsync();
      return RedirectToAction("Index");
    }

    public async Task<ActionResult> EnsureIndexExists(int indexId)
    {
      var info = GetIndexInfo(indexId);
      await IVObjectFactory.GetInstance<IAssetSearchEngine>().EnsureIndexExistsAsync(info);
      return RedirectToAction("Index");
    }

    public ActionResult DeleteIndex(int indexId)
    {
      var model = new DeleteIndexViewModel
                  {
                    IndexId = indexId
                  };

      return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<ActionResult> DeleteIndex(DeleteIndexViewModel model)
    {
      // The index info is built from the posted id and AzureSearchEngine's schema version, not
      // taken from the slots, and the stored slots are left unchanged.
      var indexInfo = new global::QuasaRo.Core.Common.Data.SearchIndexInfo(model.IndexId,
                                                           new AzureSearchEngine().GetSchemaVersion(),
                                                           null);
      await IVObjectFactory.GetInstance<IAssetSearchEngine>().DeleteIndexAsync(indexInfo);
      return RedirectToAction("Index");
    }

    public ActionResult DeleteIndexInfo(IndexTypes indexType)
    {
      var model = new DeleteIndexInfoViewModel
                  {
                    IndexType = indexType
                  };

      return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public ActionResult DeleteIndexInfo(DeleteIndexInfoViewModel model)
    {
      if (model == null)
      {
        throw new ArgumentNullException("model");
      }

      var indexStatus = DbApplicationSettingsHelper.SearchIndexStatus;

      // A missing status leaves nothing to clear, so the action redirects without writing
      // anything.
      if (indexStatus == null)
      {
        return RedirectToAction("Index");
      }

      // Only the slot's reference in the stored status is cleared; the index itself is not deleted
      // from the engine.
      switch (model.IndexType)
      {
        case IndexTypes.Next:
          indexStatus.NextIndex = null;
          break;
        case IndexTypes.Active:
          indexStatus.ActiveIndex = null;
          break;
        case IndexTypes.Previous:
          indexStatus.PreviousIndex = null;
          break;
        default:
          throw new ArgumentOutOfRangeException(string.Format("IndexType {0} is not supported", model.IndexType));
      }

      DbApplicationSettingsHelper.SearchIndexStatus = indexStatus;

      return RedirectToAction("Index");
    }

    private global::QuasaRo.Core.Common.Data.SearchIndexInfo GetIndexInfo(int indexId)
    {
      var indexStatus = DbApplicationSettingsHelper.SearchIndexStatus;

      // Slots are checked in the order Active, Next, Previous, so if two slots hold the same id
      // the Active slot wins; a null slot never matches.
      if (indexStatus.ActiveIndex?.Id == indexId)
      {
        return indexStatus.ActiveIndex;
      }

      if (indexStatus.NextIndex?.Id == indexId)
      {
        return indexStatus.NextIndex;
      }

      if (indexStatus.PreviousIndex?.Id == indexId)
      {
        return indexStatus.PreviousIndex;
      }

      throw new ApplicationException(string.Format("No index with id {0} was found as Active,Next or Previous index", indexId));
    }

    public async Task<ActionResult> BuildNewIndex()
    {
      var indexStatus = DbApplicationSettingsHelper.SearchIndexStatus;

      var assetSearchEngine = IVObjectFactory.GetInstance<IAssetSearchEngine>();

      // After SetNextIndex, the same object's NextIndex is read as the new index. The status is
      // saved before the index is created, and then an AllAssets operation at priority 1000 is
      // queued for it and ProcessQueuedOperationsJob is triggered.
      global::QuasaRo.Core.Common.Data.SearchIndexStatusUtil.SetNextIndex(indexStatus, assetSearchEngine, true);
      var indexInfo = indexStatus.NextIndex;
      //write new index status
      DbApplicationSettingsHelper.SearchIndexStatus = indexStatus;

      await assetSearchEngine.EnsureIndexExistsAsync(indexInfo);

      //queue update
      var q = IVObjectFactory.GetInstance<IQueuedOperationRepository>();
      await q.CreateAsync(new DbQueuedOperation
                          {
                            Operation = Common.Data.QueuedOperations.AllAssets,
                            Priority = 1000,
                            Argument = new IndexAssetArgument(indexInfo).ToJson()

                          });
      IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob("ProcessQueuedOperationsJob");

      return RedirectToAction("Index");
    }

    public ActionResult PromoteIndex()
    {
      var indexStatus = DbApplicationSettingsHelper.SearchIndexStatus;

      // Promotion needs a Next index. For example, Previous A, Active B, Next C becomes Previous
      // B, Active C stamped with the current UTC time, and Next empty; A is then no longer
      // referenced by the status.
      if (indexStatus.NextIndex != null)
      {
        indexStatus.PreviousIndex = indexStatus.ActiveIndex;
        indexStatus.ActiveIndex = indexStatus.NextIndex;
        indexStatus.ActiveIndex.Activated = DateTime.UtcNow;
        indexStatus.NextIndex = null;

        DbApplicationSettingsHelper.SearchIndexStatus = indexStatus;
      }

      return RedirectToAction("Index");
    }

    public ActionResult DemoteIndex()
    {
      var indexStatus = DbApplicationSettingsHelper.SearchIndexStatus;

      // Demotion runs only while Next is empty. For example, Previous B, Active C becomes Next C,
      // Active B, Previous empty, so a second demote does nothing until Next is cleared or
      // promoted.
      if (indexStatus.NextIndex == null)
      {
        indexStatus.NextIndex = indexStatus.ActiveIndex;
        indexStatus.ActiveIndex = indexStatus.PreviousIndex;
        indexStatus.PreviousIndex = null;

        DbApplicationSettingsHelper.SearchIndexStatus = indexStatus;
      }

      return RedirectToAction("Index");
    }

    public ActionResult SetSearchDisabled(bool disabled)
    {
      var indexStatus = DbApplicationSettingsHelper.SearchIndexStatus;

      // Only the SearchDisabled flag changes; the slots are written back exactly as they were
      // read.
      indexStatus.SearchDisabled = disabled;
      DbApplicationSettingsHelper.SearchIndexStatus = indexStatus;
      return RedirectToAction("Index");
    }
  }
}
