/*
 * Shared base that puts ApiAuthorize(true) and anti-forgery validation on every hosting
 * controller.
 */
using QuasaRo.UI.Mvc.Filters;

namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    [ApiAuthorize(true)]
    [ValidateApiAntiForgeryToken]
    public abstract class HostingControllerBase : ApiControllerBase
    {
    }
}
