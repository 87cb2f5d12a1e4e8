/*
 * Renders the test index view for an authorized user, with a model holding the ApiVersion taken
 * from OwinContextObject.
 */
using System;
using System.Web.Mvc;
using QuasaRo.Common.Data;
using QuasaRo.Core.Lib;
using QuasaRo.UI.Mvc.Filters;

namespace QuasaRo.UI.Mvc.Controllers
{
    [MvcAuthorize]
    public class TestController : ControllerBase
    {
        public ActionResult Index()
        {
            var model = new TestIndexModel
                        {
                            ApiVersion = OwinContextObject.ApiVersion
                        };

            return View(model);
        }
    }

    public class TestIndexModel
    {
        public ApiVersion ApiVersion { get; set; }
    }
}
