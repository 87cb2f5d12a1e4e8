/*
 * Serves the vault editor and its supporting actions: loading a vault with its access list and
 * metadata definitions, deleting and saving through VaultService, looking up identities, and
 * starting an instance synchronization. Edit builds the VaultModel, and Index reuses it with a
 * non-positive id to produce an empty form. Display names of access entries and identity results
 * are translated before being returned.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

using Microsoft.AspNet.Identity.Owin;

using QuasaRo.Client;
using QuasaRo.Client.Query;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.UI.Mvc.Models;
using QuasaRo.UI.Mvc.ModelBinders;
using QuasaRo.Web.Security;

namespace QuasaRo.UI.Mvc.Controllers {
    [MvcAuthorize]
    public class VaultController : ControllerBase {
        public ActionResult Index() {
            // -1 fails the positive-id check in Edit, so Vault stays null and only the metadata
            // definitions are loaded.
            return Edit(-1);
        }
             
        public ActionResult Edit(int? vaultId) {
            var model = new VaultModel();

            if (vaultId.HasValue && vaultId.Value > 0) {
                // Single throws if no vault has this id.
                model.Vault = this.Client.Query<Vault>().Where(x => x.Id == vaultId).Include(x => x.CurrentUserRole).Include(x => x.AccessList).Include(x => x.MetadataDefinitions).Single();
                var itemCounts = this.Client.Load<VaultStatistics>(vaultId.Value).Single();
                var hasItems = itemCounts.NoOfItems > 0;
                var hasPublishedItems = itemCounts.NoOfPublishedItems > 0;
                // With 5 items of which 2 are published the key is DeletePublishedVaultFileMsg; 5
                // items with none published give DeleteVaultFileMsg; 0 items give
                // DeleteNonePublishedVaultFileMsg.
                model.VaultDeleteMessageKey = hasItems ? (hasPublishedItems ? "DeletePublishedVaultFileMsg" : "DeleteVaultFileMsg") : "DeleteNonePublishedVaultFileMsg";
            }

            // The null-conditional handles the new-vault case where Vault is null; entries are
            // sorted by their untranslated display name, then translated.
            if (model.Vault?.AccessList?.Count > 0) {
                var orderd = model.Vault.AccessList.OrderBy(p => p.DisplayName);
                model.Vault.AccessList = orderd.ToList();
                foreach (var access in model.Vault.AccessList) {
                    access.DisplayName = access.TranslateDisplayName();
                }
            }

            model.AvailableMetadataDefinitions = this.Client.Query<MetadataDefinition>().Where(x => x.MetadataDefinitionType == MetadataDefinitionTypes.User)
                .OrderBy(x => x.Name).ToList();

            return PartialView("Index", model);
        }

        public ActionResult Delete(int? vaultId) {
            // Null, zero or negative ids throw before any delete is attempted.
            if (!vaultId.HasValue || vaultId <= 0) {
                throw new Exception("Can't delete album with id " + vaultId);
            }

            VaultService.Delete(vaultId.Value);

            return Content("ok");
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Save([ModelBinder(typeof(VaultModelBinder))] VaultModel model) {
            var updated = VaultService.Save(model.Vault, VaultServiceSaveOptions.All);
            return Json(updated);
        }

        public async Task<ActionResult> GetIdentities(string searchString) {
            // Asks for 11 so that an entry dropped by the filter below still leaves up to 10
            // results.
            var dl = await HttpContext.GetOwinContext().Get<IIdentityDescriptorService>().FindIdentitiesAsync(searchString, 11);
            var data = dl.Where(x => !string.Equals( x.ClaimValue, "iv4sdk", StringComparison.OrdinalIgnoreCase)).Take(10).ToList();
            foreach (var descr in data) {
                descr.DisplayName = descr.TranslateDisplayName();
            }
            return Json(data);
        }

        public ActionResult StartSynchronization(string instanceName) {
            VaultSyncQueueDispatcher.SynchronizeInstance(instanceName);
            if (Request.UrlReferrer != null) {
                var referrerPath = Request.UrlReferrer.PathAndQuery;
                // Only a local referrer path is followed; otherwise, or with no referrer, the user
                // lands on Index.
                if (Url.IsLocalUrl(referrerPath)) {
                    return Redirect(referrerPath);
                }
            }
            return RedirectToAction("Index");
        }        
    }
}
