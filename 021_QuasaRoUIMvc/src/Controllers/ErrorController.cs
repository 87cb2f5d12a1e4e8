/*
 * Builds and renders the error page. It takes an ErrorModel from model state or from binding, and
 * falls back to a new one when neither is present. It then fills in the title and message text and
 * sets the HTTP status code while that is still possible.
 */
using System.Web.Mvc;
using QuasaRo.UI.Mvc.Models;
using QuasaRo.UI.Mvc.Properties;

namespace QuasaRo.UI.Mvc.Controllers 
{
    public class ErrorController : Controller
    {
        public ActionResult Index(ErrorModel model)
        {
            // A model-state entry named "model" replaces the bound parameter. A raw value that is
            // not an ErrorModel becomes null here and is replaced by the default below.
            if (ModelState.ContainsKey("model"))
            {
                model = ModelState["model"].Value.RawValue as ErrorModel;
            }
            if (model == null)
            {
                model = new ErrorModel();
            }
            
            if (string.IsNullOrWhiteSpace(model.Title))
            {
                model.Title = ErrorPages.AnErrorHasOccurred;
            }
            // For a 404, the not-found title and message override any incoming text, and
            // MoreInformation is left as it was.
            if (model.StatusCode == 404)
            {
                model.Title = ErrorPages.PageNotFoundHeader;
                model.Message = ErrorPages.PageNotFoundMessage;
            }
            else
            {
                model.MoreInformation = ErrorPages.MoreInformationInLog;
            }

            // The status code can only change before headers are sent. A StatusCode of 0 leaves
            // the response code untouched.
            if (!Response.HeadersWritten && model.StatusCode > 0)
            {
                Response.StatusCode = model.StatusCode;
            }
            
            return View(model);
        }
        
        public ActionResult LicenseError()
        {
            return View();
        }

        //Use in order to test logging
        public ActionResult ThrowException()
        {
            throw new System.ApplicationException("An exception");
        }
    }
}
