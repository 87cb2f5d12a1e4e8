/*
 * Shows the metadata symbol settings page, saves a posted list of symbols as the new settings,
 * then returns to the page.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using QuasaRo.Core.DataAccess.Data;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
    public class MetadataSymbolController : UtilityController
    {
        public ActionResult Index()
        {
            return View("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Save(List<MetadataSymbol> metadataSymbols)
        {
            // Entries without a key are dropped, and a missing list is saved as null rather than
            // as an empty list.
            var metadataSymbolsSettings = new MetadataSymbolsSettings 
            {
                MetadataSymbols = metadataSymbols != null
                    ? metadataSymbols.Where(ms => ms.MetadataSymbolKey != null).ToList()
                    : null
            };
            metadataSymbolsSettings.Save();

            return RedirectToAction("Index");
        }
    }
}
