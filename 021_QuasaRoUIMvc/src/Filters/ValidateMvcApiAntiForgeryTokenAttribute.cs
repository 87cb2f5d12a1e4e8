/*
 * Two anti-forgery filters, one for MVC actions and one for Web API actions, check a token header
 * on non-GET requests from cookie-authenticated users. The header holds the cookie token and the
 * form token separated by ':', and both are passed to AntiForgery.Validate. A missing or malformed
 * header leaves both tokens empty, so validation fails. Any anti-forgery failure surfaces as
 * UnauthorizedAccessException, and requests authenticated another way skip the check.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Helpers;
using System.Web.Http.Filters;
using System.Web.Mvc;
using Microsoft.AspNet.Identity;
#pragma warning disable 618

namespace QuasaRo.UI.Mvc.Filters
{
  public class ValidateMvcApiAntiForgeryTokenAttribute : System.Web.Mvc.ActionFilterAttribute
  {
    public override void OnActionExecuting(ActionExecutingContext filterContext)
    {
      // Only the exact method name GET is exempt; every other verb is validated.
      if(filterContext.HttpContext.Request.HttpMethod == "GET")
        return;

      // do not check for ApiKeyStore auth
      var authOwinContext = filterContext.HttpContext.GetOwinContext();
      if(authOwinContext.Authentication.User.Identity.AuthenticationType != DefaultAuthenticationTypes.ApplicationCookie)
        return;

      try
      {
        ValidateRequestHeader(filterContext.HttpContext.Request);
      }
      catch(HttpAntiForgeryException)
      {
        throw new System.UnauthorizedAccessException();
      }
    }

    private static void ValidateRequestHeader(HttpRequestBase request)
    {
      string cookieToken = "";
      string formToken = "";

      // mono-fastcgi-server4 hands the header on with every '_' as '-'
      string tokenHeader = request.Headers.Get("__ApiRequestVerificationToken") ?? request.Headers.Get("--ApiRequestVerificationToken") ?? "";
      // "abc:def" gives cookie token abc and form token def; a value with no colon or with more
      // than one leaves both tokens empty.
      var tokens = tokenHeader.Split(':');
      if(tokens.Length == 2)
      {
        cookieToken = tokens[0].Trim();
        formToken = tokens[1].Trim();
      }
      try
      {
        AntiForgery.Validate(cookieToken, formToken);
      }
      catch(HttpAntiForgeryException)
      {
        throw new System.UnauthorizedAccessException();
      }
    }
  }

  public class ValidateApiAntiForgeryTokenAttribute : System.Web.Http.Filters.ActionFilterAttribute
  {
    public override void OnActionExecuting(System.Web.Http.Controllers.HttpActionContext actionContext)
    {
      if(actionContext.Request.Method.Method == "GET")
        return;

      // do not check for ApiKeyStore auth
      var authOwinContext = HttpContext.Current.GetOwinContext();
      if(authOwinContext.Authentication.User.Identity.AuthenticationType != DefaultAuthenticationTypes.ApplicationCookie)
        return;

      try
      {
        ValidateRequestHeader(actionContext.Request);
      }
      catch(HttpAntiForgeryException)
      {
        throw new System.UnauthorizedAccessException();
      }
    }

    private static void ValidateRequestHeader(HttpRequestMessage request)
    {
      string cookieToken = "";
      string formToken = "";

      IEnumerable<string> tokenHeaders;
      // The underscore name is tried first, then the dash form; TryGetValues fills tokenHeaders
      // from whichever name succeeds.
      if(request.Headers.TryGetValues("__ApiRequestVerificationToken", out tokenHeaders) || request.Headers.TryGetValues("--ApiRequestVerificationToken", out tokenHeaders))
      {
        // When several values are sent under the header, only the first one is used.
        string tokenHeader = tokenHeaders.First();
        var tokens = tokenHeader.Split(':');
        if(tokens.Length == 2)
        {
          cookieToken = tokens[0].Trim();
          formToken = tokens[1].Trim();
        }
      }
      try
      {
        AntiForgery.Validate(cookieToken, formToken);
      }
      catch(HttpAntiForgeryException)
      {
        throw new System.UnauthorizedAccessException();
      }
    }
  }
}
