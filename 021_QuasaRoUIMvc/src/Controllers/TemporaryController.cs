/*
 * Offers a page listing all vaults, a post action that deletes the media items found in the
 * selected vault, and an action that empties the demo service cache and the shared category cache
 * before sending the user to the library.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.UI.Mvc.Models;
using QuasaRo.UI.Mvc.Models.Cache;

namespace QuasaRo.UI.Mvc.Controllers
{
    /// <summary>
    /// Controller place holder for testing functionality
    /// </summary>
    [Authorize]
    public class TemporaryController : ControllerBase
    {
        public ActionResult Index()
        {
            var model = new TemporaryModel();
            model.Vaults = Client.Query<Vault>().ToList();
            
            return View("Index", model);
        }

        [HttpPost]
        public ActionResult Delete(TemporaryModel model)
        {
            var query = new MediaItemQuery();
            query.Filter.VaultId.Add(model.SelectedVault.Id);
            query.Filter.Skip = 0;
            // Only the first 1000 matches are fetched, so a vault holding more items keeps the
            // rest after one post.
            query.Filter.Take = 1000;

            var mediaItems = MediaService.Find(query);
            foreach (var mediaItem in mediaItems)
            {
                MediaService.DeleteMediaItem(mediaItem.Id);
            }
            
            // The vault list is queried again so the redisplayed view has it.
            model.Vaults = Client.Query<Vault>().ToList();

            return View("Index", model);
        }

        public new ActionResult ClearCache()
        {
            // Clear demo cache
            ServiceFactory.GetService<IDemoService>().ClearCache();

            // Clear cached items (so clients won't have to refresh the application)
            Cache.AllCategories = null;

            return RedirectToAction("Index", "Library");
        }
    }
}
