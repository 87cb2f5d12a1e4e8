/*
 * Handles anonymous sign-in for consent users through emailed links. RequestLink first renders a
 * form with a reCAPTCHA and State set to 1; when that form comes back, it sends a login link that
 * points at AuthenticateAsync. AuthenticateAsync finds the user by token, checks the token's
 * expiry and signs in a cookie identity whose claims AuthenticatedConsentUser later reads in the
 * Consent DefaultController. A missing, unknown or expired token sends the visitor back to
 * RequestLink, and LogOut ends up there the same way.
 */
using System;
using System.Diagnostics;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.Lib;
using QuasaRo.Core.Service;
using QuasaRo.UI.Mvc.Areas.Consent.Models;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.UI.Mvc.Util;
using Microsoft.Owin.Security;

namespace QuasaRo.UI.Mvc.Areas.Consent.Controllers
{
  [AllowAnonymous]
  public class AuthenticateController : Controller
  {
    private static readonly ILog Log = LogManager.GetLogger(typeof(AuthenticateController));
    internal const string ConsentAuthenticationType = "ConsentUser";
    private readonly IInnerConsentUserService _consentUserService;
    private IDbApplicationSettingsHelper _dbApplicationSettingsHelper;

    /// <summary>
    /// Resolved from the container on first use instead of through the constructor.
    /// </summary>
    protected IDbApplicationSettingsHelper DbApplicationSettingsHelper => _dbApplicationSettingsHelper ?? (_dbApplicationSettingsHelper = IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>());

    public AuthenticateController(IInnerConsentUserService consentUserService)
    {
      _consentUserService = consentUserService;
    }

    [NoCache]
    public async Task<ActionResult> AuthenticateAsync(string token)
    {
      ConsentUser user = null;
      if (!string.IsNullOrWhiteSpace(token))
      {
        user = await _consentUserService.GetByAuthTokenAsync(token);
      }

      // If user is null or AuthTokenExpires is null, the lifted comparison gives false, so such a
      // token counts as invalid.
      var isTokenValid = user?.AuthTokenExpires > DateTimeOffset.UtcNow;

      if (user == null || !isTokenValid)
      {
        // The model is turned into route values, so any known email travels in the query string.
        // State stays null, which makes RequestLink render a fresh form.
        var loginModel = new LoginViewModel
        {
          Email = user?.Email
        };
        return RedirectToAction("RequestLink", loginModel);
      }
      

      // The consent-user-id and email claims are required: AuthenticatedConsentUser uses Single on
      // both and throws if either is absent.
      var identity = new ClaimsIdentity(new[] {
          new Claim(ClaimTypes.Email, user.Email),
          new Claim(ClaimTypes.Name, user.FirstName + " " + user.LastName),
          new Claim(ClaimTypes.NameIdentifier, user.FirstName + " " + user.LastName),
          new Claim("https://xmlschemas.quasaro.se/2022/identity/claims/consent-user-id", user.Id.ToString())
        },ConsentAuthenticationType); 
      
      var ctx = Request.GetOwinContext();
      var authManager = ctx.Authentication;
      // The sign-in lasts one day from now, whatever the token's own expiry was.
      authManager.SignIn(new AuthenticationProperties() { ExpiresUtc = DateTimeOffset.UtcNow.AddDays(1)}, identity);
      OwinContextObject.Update<RequestOperationContext>(c => c.ConsentUserId = user.Id);
      
      await _consentUserService.UserLoggedInAsync(user.Id);

      return RedirectToAction("Index", "Default");
    }

    public ActionResult LogOut()
    {
      var ctx = Request.GetOwinContext();
      var authManager = ctx.Authentication;
      authManager.SignOut(ConsentAuthenticationType);

      // Called without a token, AuthenticateAsync redirects on to RequestLink.
      return RedirectToAction(nameof(AuthenticateAsync));
    }

    public async Task<ActionResult> RequestLink(LoginViewModel model)
    {
      // Absolute link for the email; the scheme falls back to "HTTPS" when Request.Url is null.
      var authUrl = Url.Action(nameof(AuthenticateAsync), null, null, Request.Url?.Scheme ?? "HTTPS");

      // State is null on the first visit and 1 when the form posts back, because it is set below
      // before rendering.
      if (model.State == 1)
      {
        if (!await RecaptchaUtil.ValidateAsync(Request))
        {
          ModelState.AddModelError("recaptcha", Resources.Account.InvalidCaptcha);
        }

        if (!ModelState.IsValid)
        {
          return View(model);
        }
        
        var sw = new Stopwatch();
        sw.Start();
        bool r = await _consentUserService.SendLoginLinkAsync(model.Email, authUrl);
        Log.Debug($"Email to {model.Email} sent: {r}");
        sw.Stop();

        // The view and the timing do not depend on r. For example, a send taking 1200 ms is
        // followed by a delay of 2300 ms, so the response arrives after about 3500 ms either way.
        const int MAX_RESPONSE_LATENCY = 3500; // in ms
        var latencyDiff = MAX_RESPONSE_LATENCY - (int)sw.ElapsedMilliseconds;
        
        if (latencyDiff > 0)
        {
          await Task.Delay(latencyDiff);
        }

        // A send slower than the limit is only logged; the response is still the normal result
        // view.
        if (latencyDiff < 0)
        {
          Log.Warn($"Request link operation took more than {MAX_RESPONSE_LATENCY} ms. Elapsed time: {sw.ElapsedMilliseconds} ms");
        }

        return View("RequestLinkResult");
      }

      model.RecaptchaId = DbApplicationSettingsHelper.RecaptchaClientString;
      model.State = 1;

      return View(model);
    }
  }
}
