/*
 * Lets an administrator view and change two image-analyzer settings, the minimum confidence and
 * the language, which are stored through DbApplicationSettingsHelper.
 */
using System.Web.Mvc;
using QuasaRo.UI.Mvc.Areas.Utility.Models;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
  public class CognitiveServicesController : UtilityController
  {
    public ActionResult Index()
    {
      var model = new CognitiveServicesViewModel
                  {
                      ImageAnalyzerMinConfidence = DbApplicationSettingsHelper.ImageAnalyzerMinConfidence,
                      ImageAnalyzerLanguage = DbApplicationSettingsHelper.ImageAnalyzerLanguage
                  };

      return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public ActionResult Index(CognitiveServicesViewModel model)
    {
      // The posted values are written straight to the stored settings, and the same model is
      // rendered back so the form shows what was just saved.
      DbApplicationSettingsHelper.ImageAnalyzerMinConfidence = model.ImageAnalyzerMinConfidence;
      DbApplicationSettingsHelper.ImageAnalyzerLanguage = model.ImageAnalyzerLanguage;
      return View(model);
    }
  }
}
