/*
 * Reads the consent user's id, name and email from the signed-in ClaimsIdentity. Single throws if
 * either claim is missing or repeated, and int.Parse throws on a non-numeric id.
 */
using System.Linq;
using System.Security.Claims;

namespace QuasaRo.UI.Mvc.Areas.Consent.Models
{
  public class AuthenticatedConsentUser
  {
    public int Id { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }

    public AuthenticatedConsentUser(ClaimsPrincipal principal)
    {
      var i = (ClaimsIdentity)principal.Identity;
      Name = i.Name;
      var idClaim = i.Claims.Single(c => c.Type == "https://xmlschemas.quasaro.se/2022/identity/claims/consent-user-id");
      Id = int.Parse(idClaim.Value);
      var emailClaim = i.Claims.Single(c => c.Type == ClaimTypes.Email);
      Email = emailClaim.Value;
    }
  }
}
