/*
 * Shows the current license and the instance information, both read from a license manager
 * resolved from the container on each request.
 */
using System.Web.Mvc;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.License;
using QuasaRo.UI.Mvc.Areas.Utility.Models;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
    public class LicenseController : UtilityController
    {
        public ActionResult Index()
        {
            var licenseManager = IVObjectFactory.GetInstance<ILicenseManager>();
            var viewModel = new LicenseViewModel { CurrentLicense = licenseManager.GetCurrentLicense(), InstanceInfo = licenseManager.GetInstanceInfo(false) };

            return View(viewModel);
        }
    }
}
