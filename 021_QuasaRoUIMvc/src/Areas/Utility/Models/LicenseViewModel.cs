/*
 * Passes the current license details and instance information to a view.
 */
using QuasaRo.Core.License;

namespace QuasaRo.UI.Mvc.Areas.Utility.Models
{
    public class LicenseViewModel
    {
        public QuasaRoLicenseInfo CurrentLicense { get; set; }
        public QuasaRoInstanceInfo InstanceInfo { get; set; }
    }
}
