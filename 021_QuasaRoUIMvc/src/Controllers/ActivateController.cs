using System.Web.Mvc;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Services;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.UI.Mvc.Models;

namespace QuasaRo.UI.Mvc.Controllers
{
    [MvcAuthorize]
    public class ActivateController : ControllerBase
    {
        [Route("activate/{pin?}")]
        public ActionResult Index(string pin)
        {
            var model = new ActivateModel
            {
                Pin = pin,
                // to be escaped in html again
                RedirectUrl = System.Web.HttpUtility.HtmlEncode(HttpContext.Request.Url.Scheme + "://" + HttpContext.Request.Url.Authority + "/Activate")
            };

            if (pin != null && !ValidatePinCode(pin))
            {
                return RedirectToAction("Error", new { error = "pin_expired"});
            }
            else if (pin != null)
            {
                // RedirectToAction turns the model's properties into route values. Pin and
                // RedirectUrl therefore travel in the query string and are bound again in Pin.
                return RedirectToAction("Pin", model);
            }

            return View(model);
        }

        [Route("activate/pin")]
        public ActionResult Pin(ActivateModel model)
        {
            // This action is redirected from Index action with valid pin code.
            // However, since it's so easy to type any kind of URL to browser address bar,
            // this is checked here too and error is returned if pin code is empty or invalid.
            if (model.Pin == null || !ValidatePinCode(model.Pin))
            {
                return RedirectToAction("Error", new { error = "pin_expired" });
            }
            return View(model);
        }

        private bool ValidatePinCode(string pin)
        {
            // Any non-null client id returned for the pin counts as valid.
            var clientId = SdkClient.CreateChannel<IOAuthService>().GetClientIdByPin(pin);
            
            if (clientId == null)
            {
                return false;
            }

            return true;
        }

        [Route("activate/success")]
        public ActionResult Success()
        {
            return View();
        }

        [Route("activate/error")]
        public ActionResult Error()
        {
            return View();
        }
    }
}
