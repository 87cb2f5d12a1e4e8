/*
 * Carries only the return URL for an external-login list view.
 */
using Microsoft.Owin.Security;

namespace QuasaRo.UI.Mvc.Models;

public class ExternalLoginListViewModel
{
    public string ReturnUrl { get; set; }
}
