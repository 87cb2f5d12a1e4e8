namespace QuasaRo.Core.License
{
  /// <summary>
  /// Implementations signal failure by throwing, never by a return value.
  /// </summary>
  public interface ILicenseRuntime
  {
    /// <summary>
    /// Validates the license.
    /// </summary>
    /// <exception cref="LicenseValidationException">Thrown if license information could not be found or a license has expired</exception>
    void ValidateLicense();

    /// <summary>
    /// Validates the number of publishing sites against the license.
    /// </summary>
    /// <param name="noOfSites">The number of sites.</param>
    /// <exception cref="LicenseValidationException">Thrown if the supplied number of sites is not valid</exception>
    void ValidateNoOfPublishingSites(int noOfSites);
  }
}
