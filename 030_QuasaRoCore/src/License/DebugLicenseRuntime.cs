namespace QuasaRo.Core.License
{
  /// <summary>
  /// Pass-through runtime: every check is delegated unchanged to the wrapped runtime, which must
  /// not be null.
  /// </summary>
  public class DebugLicenseRuntime : ILicenseRuntime
  {
    private ILicenseRuntime _fallbackLicenseRuntime;

    public DebugLicenseRuntime(ILicenseRuntime fallbackLicenseRuntime)
    {
      _fallbackLicenseRuntime = fallbackLicenseRuntime;
    }

    /// <summary>
    /// Validates the license.
    /// </summary>
    /// <exception cref="LicenseValidationException">Thrown if license information could not be found or a license has expired</exception>
    public void ValidateLicense()
    {
      _fallbackLicenseRuntime.ValidateLicense();
    }

    /// <summary>
    /// Validates the number of publishing sites against the license.
    /// </summary>
    /// <param name="noOfSites">The number of sites.</param>
    /// <exception cref="LicenseValidationException">Thrown if the supplied number of sites is not valid</exception>
    public void ValidateNoOfPublishingSites(int noOfSites)
    {
      _fallbackLicenseRuntime.ValidateNoOfPublishingSites(noOfSites);
    }
  }
}
