/*
 * Hosting area start page, only for users allowed host management.
 */
using System.Web.Mvc;
using QuasaRo.UI.Mvc.Filters;

namespace QuasaRo.UI.Mvc.Areas.Hosting.Controllers
{
  [MvcAuthorize(requireHostManagement: true)]
  public class DefaultController : Controller
  {
    public ActionResult Index()
    {
      return View();
    }

  }
}
