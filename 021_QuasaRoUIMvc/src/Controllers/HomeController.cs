/*
 * Ends the user's session and forms-authentication login, then redirects to the ReturnUrl query
 * value when it is a local URL, otherwise to the fixed logout page.
 */
using System;
using System.Web.Mvc;
using QuasaRo.Common.Data;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.UI.Mvc.Models;
using QuasaRo.UI.Mvc.Models.Cache;
using QuasaRo.Vidispine.Common.Data;

namespace QuasaRo.UI.Mvc.Controllers
{
    /// <summary>
    /// Controller with basic functionality
    /// </summary>
    [HandleError]
    [Authorize]
    public class HomeController : ControllerBase
    {
        [Obsolete("Use Account/Logout instead")]
        public ActionResult Logout()
        {
            Session.Abandon();
            System.Web.Security.FormsAuthentication.SignOut();
            string returnUrl = Request.QueryString["ReturnUrl"] ?? "/util/logout.aspx";
            // An absolute or off-site ReturnUrl is replaced by the logout page.
            return Redirect(Url.IsLocalUrl(returnUrl) ? returnUrl : "/util/logout.aspx");
        }
    }
}
