/*
 * Supplies license info through a single parameterless call.
 */
namespace QuasaRo.Core.License
{
    public interface ILicenseProvider
    {
        QuasaRoLicenseInfo GetLicense();
    }
}
