/*
 * Sign-in filter that, when forms authentication gives a login URL without a leading slash,
 * redirects unauthorized requests to that URL with a ReturnUrl pointing back to the requested
 * page. Every other case is left to the standard MVC handling.
 */
using System;
using System.Security.Authentication;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using QuasaRo.Common.Data;
using QuasaRo.Web;

namespace QuasaRo.UI.Mvc.Filters
{
    public class AuthorizeAttribute : System.Web.Mvc.AuthorizeAttribute
    {
        /// <summary>
        /// The login URL is looked up once per attribute instance and then cached. A null result is
        /// cached too, so forms being off is also remembered.
        /// </summary>
        private bool _formsLoginUrlChecked;
        private string _formsLoginUrl;

        private string FormsLoginUrl
        {
            get
            {
                if (!_formsLoginUrlChecked)
                {
                    _formsLoginUrl =
                        WebAuthenticationUtil.GetFormsAuthenticationLoginUrlIfFormsIsEnabled();
                    _formsLoginUrlChecked = true;
                }
                return _formsLoginUrl;
            }
        }

        protected override void HandleUnauthorizedRequest(AuthorizationContext filterContext)
        {
            if (FormsLoginUrl != null)
            {
                string url = FormsLoginUrl;

                // Only a relative login URL takes this branch and gets the slash added. A URL
                // already starting with "/" falls through to the base handling.
                if (!url.StartsWith("/"))
                {
                    url = "/" + url;

                    string returnUrlQueryStr = null;
                    var uri = filterContext.HttpContext.Request.Url;
                    if (uri != null)
                    {
                        string returnUrl = uri.PathAndQuery;
                        // The path and query are URL-encoded, so "/Util/TrimVideo?x=1" becomes one
                        // ReturnUrl value, with its slash, "?" and "=" escaped.
                        var host = HttpUtility.UrlEncode(returnUrl);
                        returnUrlQueryStr = "ReturnUrl=" + host;
                    }

                    // When the request has no URL, the redirect goes to the login URL without a
                    // query string.
                    if (!string.IsNullOrEmpty(returnUrlQueryStr))
                    {
                        returnUrlQueryStr = "?" + returnUrlQueryStr;
                    }
                    else
                    {
                        returnUrlQueryStr = string.Empty;
                    }

                    filterContext.Result = new RedirectResult(url + returnUrlQueryStr);
                    return;
                }
            }

            base.HandleUnauthorizedRequest(filterContext);
        }
    }
}
