using System.Web;

namespace QuasaRo.Web.Security
{
    /// <summary>
    /// A sign-out of the current user of HttpContext; RedirectUri is where the browser goes afterwards.
    /// </summary>
    public class SignOutRequest
    {
        public HttpContextBase HttpContext { get; set; }
        public string RedirectUri { get; set; }
    }
}
