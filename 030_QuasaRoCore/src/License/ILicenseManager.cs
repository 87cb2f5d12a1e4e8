/*
 * Validates the license and publishing site count; returns license and instance info.
 */
namespace QuasaRo.Core.License
{
    public interface ILicenseManager
    {
        void ValidateLicense();

        void ValidateNoOfPublishingSites(int noOfSites);

        QuasaRoLicenseInfo GetCurrentLicense();

        QuasaRoInstanceInfo GetInstanceInfo(bool getAllInfo);
    }
}
