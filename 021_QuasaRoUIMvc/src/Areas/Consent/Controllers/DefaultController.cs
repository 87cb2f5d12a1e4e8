/*
 * Serves the signed-in consent user's agreements: the list, a reading page, a status change and
 * the file download. ConsentUser is built lazily from the claims that AuthenticateController signs
 * in. Every agreement lookup goes through GetCurrentConsentUserAgreementAsync, which loads that
 * user's whole agreement list and matches on ConsentAgreementId. An id outside the user's own list
 * therefore ends in an error instead of returning another user's agreement.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Service;
using QuasaRo.UI.Mvc.Areas.Consent.Models;
using Microsoft.Owin.Security;

namespace QuasaRo.UI.Mvc.Areas.Consent.Controllers
{
  [Authorize]
  public class DefaultController : Controller
  {
    private static readonly ILog Log = LogManager.GetLogger(typeof(DefaultController));
    private readonly IConsentUserAgreementService _consentUserAgreementService;
    private readonly IConsentAgreementService _consentAgreementService;
    private readonly IApplicationInstanceCache _appInstanceCache;

    private AuthenticatedConsentUser _consentUser;
    /// <summary>
    /// A plain principal is wrapped so the constructor always receives a ClaimsPrincipal. The
    /// constructor still casts Identity to ClaimsIdentity and throws when the id or email claim is
    /// missing.
    /// </summary>
    private AuthenticatedConsentUser ConsentUser => _consentUser ?? (_consentUser = new AuthenticatedConsentUser(User as ClaimsPrincipal ?? new ClaimsPrincipal(User.Identity)));

    public DefaultController(
      IConsentUserAgreementService consentUserAgreementService,
      IConsentAgreementService consentAgreementService,
      IApplicationInstanceCache appInstanceCache)
      
    {
      _consentUserAgreementService = consentUserAgreementService;
      _consentAgreementService = consentAgreementService;
      _appInstanceCache = appInstanceCache;
    }

    public ActionResult UserInfo()
    {
      return View(ConsentUser);
    }

    public async Task<ActionResult> Index()
    {
      var agreements = await _consentUserAgreementService.GetByUserAsync(ConsentUser.Id);
      var m = new DefaultViewModel
      {
        ConsentUserGreetingMessage = await _appInstanceCache.TranslateAsync("ConsentUserGreetingMessage"),
        ConsentUserAgreements = agreements
      };

      return View(m);
    }

    /// <summary>
    /// id is a consent agreement id, matched against ConsentAgreementId, not a user-agreement row
    /// id.
    /// </summary>
    public async Task<ActionResult> ReadAgreement(int? id)
    {
      if (id == null)
      {
        throw new HttpException(404, "Agreement id is missing");
      }

      var agreement = await GetCurrentConsentUserAgreementAsync(id.Value);
      if (agreement == null)
      {
        throw new HttpException(404, $"No consent agreement with id {id} were found for consent user {ConsentUser.Id}");
      }

      // The last file in the agreement's file list is the one shown.
      var agreementFile = agreement.ConsentAgreement?.Files?.LastOrDefault();
      if (agreementFile == null)
      {
        throw new HttpException(404, $"No consent agreement file were found on consent agreement {agreement.ConsentAgreementId}");
      }
      await AgreementFile(id.Value, agreementFile.Id, agreementFile.Name);
  
      var m = new ReadAgreementViewModel
      {
        ConsentUserAgreement = agreement,
        AgreementFileUrl = Url.Action(nameof(AgreementFile), new { consentAgreementId = agreement.ConsentAgreementId, fileId = agreementFile.Id, name = agreementFile.Name })
      };

      return View(m);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<ActionResult> ConsentAgreement(ConsentAgreementViewModel model)
    {
      // Ownership is checked first, so an unknown agreement yields 404 before any status check.
      var agreement = await GetCurrentConsentUserAgreementAsync(model.Id);
      if (agreement == null)
      {
        throw new HttpException(404, $"No consent agreement with id {model.Id} were found for consent user {ConsentUser.Id}");
      }

      // NotSet is refused with 400, so a post can never reset an agreement to the unset state.
      if (model.Status == ConsentStatus.NotSet)
      {
        return new HttpStatusCodeResult(HttpStatusCode.BadRequest, $"Cannot set agreement Status to {model.Status}");
      }

      await _consentUserAgreementService.SetAgreementStatusAsync(ConsentUser.Id, model.Id, model.Status);

      return RedirectToAction("Index");
    }

    /// <summary>
    /// Returns null when the user has no agreement with that consent agreement id; callers turn
    /// null into an HttpException.
    /// </summary>
    private async Task<ConsentUserAgreement> GetCurrentConsentUserAgreementAsync(int id)
    {
      var list = await _consentUserAgreementService.GetByUserAsync(ConsentUser.Id);
      return list.FirstOrDefault(l => l.ConsentAgreementId == id);
    }

    /// <summary>
    /// name is not read here; it only puts the file name into the URL.
    /// </summary>
    public async Task<ActionResult> AgreementFile(int consentAgreementId, int fileId, string name)
    {
      try
      {
        var agreement = await GetCurrentConsentUserAgreementAsync(consentAgreementId);
        if (agreement == null)
        {
          throw new HttpException($"No consent agreement with id {consentAgreementId} were found for consent user {ConsentUser.Id}");
        }

        var fileData = await _consentAgreementService.GetConsentAgreementFileDataAsync(consentAgreementId, fileId);

        // The stored bytes are returned with their stored content type.
        return new FileContentResult(fileData.Data, fileData.File.ContentType);
      }
      catch (HttpException)
      {
        throw;
      }
      catch (Exception ex)
      {
        Log.Error("Failed to display agreement file", ex);
        throw new HttpException(404, "Not found");
      }
    }
  }
}
