using EPiServer.Licensing;
using EPiServer.Licensing.RestrictionTypes;

namespace QuasaRo.Core.License
{
  public class EPiServerLicenseRuntime : ILicenseRuntime
  {

    /// <summary>
    /// Validates the license.
    /// </summary>
    /// <exception cref="LicenseValidationException">Thrown if license information could not be found or a license has expired</exception>
    public void ValidateLicense()
    {
      LicenseRuntime.ValidateLicense();
    }

    /// <summary>
    /// Validates the number of publishing sites against the license.
    /// </summary>
    /// <param name="noOfSites">The number of sites.</param>
    /// <exception cref="LicenseValidationException">Thrown if the supplied number of sites is not valid</exception>
    public void ValidateNoOfPublishingSites(int noOfSites)
    {
      // Every MultiSiteRestriction entry in every restriction is checked, and the first one whose
      // limit is below noOfSites throws.
      LicenseData licenseData = LicenseRuntime.LoadLicense();

      foreach (Restriction r in licenseData.Restrictions)
      {
        foreach (RestrictionEntry entry in r.Entries)
        {
          if (entry is MultiSiteRestriction)
          {
            var restriction = entry as MultiSiteRestriction;
            if (ParseLimit(restriction) < noOfSites)
            {
              throw new QuasaRo.Common.License.LicenseException("License only permits publishing to " + restriction.Limit + " sites.");
            }
          }
        }
      }
    }

    /// <summary>
    /// An unparsable or missing limit yields 0, so any positive site count then fails. For example,
    /// a limit of "abc" with 1 site throws.
    /// </summary>
    private static int ParseLimit(MultiSiteRestriction restriction)
    {
      string limit = restriction.Limit;
      int maxSites;
      int.TryParse(limit, out maxSites);
      return maxSites;
    }
  }
}
