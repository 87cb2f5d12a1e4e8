/*
 * Serves the import page and its vault list partial, and both build an ImportModel whose vault
 * list PopulateVaultListModel fills. The full page also clears any cookie-stored uploaded batch,
 * assigns a new batch id and adds the active storage license agreements.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;

using Valnomex.CookieStorage;

using QuasaRo.Common.Configuration;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.UI.Mvc.Core;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.UI.Mvc.Models;
using QuasaRo.Web.Security;

namespace QuasaRo.UI.Mvc.Controllers {
    [MvcAuthorize]
    public class ImportController : ControllerBase {
        public ActionResult Index(int vaultId = 0) {
            CookieStorage<CommandLineParameters>.Current.UploadedMediaBatch = null;

            // Each load gets a new Guid, so a reloaded page starts a separate batch.
            var model = new ImportModel { BatchId = Guid.NewGuid(), SelectedVaultId = vaultId };
            this.PopulateModelForCurrentUser(model);

            return View(model);
        }

        internal void PopulateModelForCurrentUser(ImportModel model) {
            this.PopulateVaultListModel(model);

            model.ActiveStorageLicensAgreement.AddRange(MediaStorageService.GetActiveStorageLicenseAgreement());
        }

        public ActionResult RefreshVaultList() {
            var model = new ImportModel();
            this.PopulateVaultListModel(model);
            
            return PartialView("_VaultList", model);
        }
    }
}
