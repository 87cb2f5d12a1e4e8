/*
 * Administration page for the queued operation table. It lists queued operations with API keys
 * masked and shows active vault synchronization instances. It also lets an administrator enqueue
 * asset conversions, area-of-interest work and vault syncs, trigger ProcessQueuedOperationsJob, or
 * empty the queue. Each action hands its work to a dispatcher, repository or job engine and then
 * redirects, so the list is reloaded after every change. The static masking helpers are shared
 * with the search engine page.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Mvc;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Service.Jobs;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
  public class QueuedOperationViewModel
  {
    public List<DbQueuedOperation> QueuedIndexUpdates { get; set; }
    public List<string> ActiveVaultSyncIdentifiers { get; set; }

  }

  public class QueuedOperationController : UtilityController
  {
    public async Task<ActionResult> Index()
    {
      var vm = new QueuedOperationViewModel
      {
        QueuedIndexUpdates = await GetMaskedQueuedOperationsAsync(),
        ActiveVaultSyncIdentifiers = new List<string>(),

      };

      // Vault sync instances are listed only once the vault synchronization job has been added;
      // otherwise the view gets an empty list.
      if (DbApplicationSettingsHelper.VaultSynchronizationJobAdded)
      {
        vm.ActiveVaultSyncIdentifiers.AddRange(VaultSyncPlugin.GetInstances());
      }

      return View(vm);
    }

    public ActionResult EnqueueConvertAllAssets()
    {
      ConvertIndexedFormatsQueueDispatcher.EnqueueAllAssetConversion();
      return RedirectToAction("Index");
    }

    public ActionResult EnqueueEnsureAllAreaOfInterest()
    {
      AreaOfInterestQueueDispatcher.EnqueueAllAreaOfInterest();
      return RedirectToAction("Index");
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public ActionResult EnqueueEnsureAreaOfInterest(int versionId)
    {
      AreaOfInterestQueueDispatcher.EnqueueAreaOfInterest(new []{versionId});
      return RedirectToAction("Index");
    }

    public ActionResult EnqueueSynchronizeAllInstances()
    {
      VaultSyncQueueDispatcher.SynchronizeAllInstances(0, 0);
      return RedirectToAction("Index");
    }

    public ActionResult EnqueueSynchronizeInstance(string instanceName)
    {
      VaultSyncQueueDispatcher.SynchronizeInstance(instanceName, 0, 0, true);

      // When the browser sent a referrer, the request goes back to that page; without one it falls
      // back to Index.
      if (Request.UrlReferrer?.ToString() != null)
        return Redirect(Request.UrlReferrer?.ToString());
      else
        return RedirectToAction("Index");
    }

    public ActionResult TriggerProcessQueue()
    {
      IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob("ProcessQueuedOperationsJob");
      return RedirectToAction("Index");
    }

    public async Task<ActionResult> ClearProcessQueue()
    {
      // Deletes every queued operation, not only index updates.
      await IVObjectFactory.GetInstance<IQueuedOperationRepository>().DeleteAllAsync();
      return RedirectToAction("Index");
    }

    public Task<ActionResult> AddTest()
    {
      ConvertIndexedFormatsQueueDispatcher.EnqueueConversion(new int[] { 1, 2, 3 }, false);
      return Task.FromResult((ActionResult)RedirectToAction("Index"));
    }

    /// <summary>
    /// Masks the sensitive information contained within the queued operation arguments
    /// This method makes it so we do not unnecessarily expose these values
    /// </summary>
    /// <param name="args">The queued operation argument of string format</param>
    public static string MaskSensitiveInformationFromQueuedOperationArgs(string args)
    {
      // Null and empty arguments are returned unchanged.
      if (string.IsNullOrEmpty(args))
      {
        return args;
      }

      //Hide sensitive API-key used for SearchIndex updates.
      args = Regex.Replace(args, "(\"apikey\"\\s*:\\s*\")[^\"]*(\")", "$1---$2", RegexOptions.IgnoreCase);

      return args;
    }

    public static async Task<List<DbQueuedOperation>> GetMaskedQueuedOperationsAsync()
    {
      var operations = await IVObjectFactory.GetInstance<IQueuedOperationRepository>().GetAllAsync();
      foreach (var operation in operations)
      {
        // Each loaded entity's Argument is overwritten in place with the masked text before the
        // list is returned.
        operation.Argument = MaskSensitiveInformationFromQueuedOperationArgs(operation.Argument);
      }

      return operations;
    }
  }
}
