/*
 * Admin page for the application's caches. The GET gathers the micro-cache and statistics
 * switches, the object cache resolved from the container, Redis server info when that cache is
 * Redis-backed, and hit statistics. The POST either clears the object cache or applies the two
 * switches, and both paths redirect back to the GET.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Core.Common.Cache;
using QuasaRo.UI.Mvc.Areas.Utility.Models;
using QuasaRo.Core.Platform;
using QuasaRo.Common.Lib.StructureMap;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
    public class CacheController : UtilityController
    {
        public ActionResult Index()
        {
            var model = PopulateCacheModel();

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Index(CacheViewModel model)
        {
            // The clearCache field takes precedence: when it is present, model validation and the
            // posted switches are ignored.
            if (!string.IsNullOrWhiteSpace(Request["clearCache"]))
            {
                IVObjectFactory.GetInstance<IObjectCache>().RemoveStartsWith("");
                return RedirectToAction("index");
            }

            if (ModelState.IsValid)
            {
                MicroCacheFactory.Instance.Enabled = model.MicroCacheEnabled;
                CacheStatCounter.Instance.Enabled = model.CacheStatisticsEnabled;

                return RedirectToAction("index");
            }

            return View(model);
        }

        private CacheViewModel PopulateCacheModel()
        {
            var model = new CacheViewModel
            {
                MicroCacheEnabled = MicroCacheFactory.Instance.Enabled,
                CacheStatisticsEnabled = CacheStatCounter.Instance.Enabled,
                CacheInstance = IVObjectFactory.GetInstance<IObjectCache>()
            };

            // Server info is only read when the resolved cache is a RedisObjectCache. Otherwise
            // CacheInfo stays unset.
            if (model.CacheInstance is RedisObjectCache cache)
            {
                model.CacheInfo = cache.GetInfo();
            }

            if (CacheStatCounter.Instance.Enabled)
            {
                // Busiest entries come first, ordered by their recorded hit count.
                model.Statistics = CacheStatCounter.Instance.GetCacheStatistics().OrderByDescending(s => s.CacheHits.Count).ToList();
            }

            return model;
        }
    }
}
