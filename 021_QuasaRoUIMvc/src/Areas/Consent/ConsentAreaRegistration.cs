/*
 * Registers the Consent area's three routes. They are matched in registration order, so the
 * token-login and agreement-file routes must stay ahead of the generic route. Otherwise a URL such
 * as consent/auth/abc would be read as controller "auth", action "abc".
 */
using System.Web.Mvc;

namespace QuasaRo.UI.Mvc.Areas.Consent
{
  public class ConsentAreaRegistration : AreaRegistration
  {
    public override string AreaName
    {
      get
      {
        return "Consent";
      }
    }

    public override void RegisterArea(AreaRegistrationContext context)
    {
      context.MapRoute(
        "Consent_Auth",
        "consent/auth/{token}",
        new { controller = "Authenticate", action = "AuthenticateAsync", token = UrlParameter.Optional }
      );
      // This route gives file links a readable URL ending in the file name.
      // DefaultController.ReadAgreement builds its file URL with this pattern.
      context.MapRoute(
        "Consent_Agreement",
        "consent/agreement/{consentAgreementId}/file/{fileId}/{name}",
        new { controller = "Default", action = "AgreementFile" }
      );
      context.MapRoute(
        "Consent_Default",
        "consent/{controller}/{action}/{id}",
        new { controller = "Default", action = "Index", id = UrlParameter.Optional }
      );
    }
  }
}
