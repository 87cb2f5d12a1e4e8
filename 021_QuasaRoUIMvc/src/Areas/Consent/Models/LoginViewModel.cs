/*
 * RequestLink form; State null means first render, 1 means submitted.
 */
namespace QuasaRo.UI.Mvc.Areas.Consent.Models
{
  public class LoginViewModel
  {
    public string Email { get; set; }
    public int? State { get; set; }

    public string RecaptchaId { get; set; }
  }
}
