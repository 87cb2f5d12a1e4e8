/*
 * Loads the license through the Episerver licensing runtime and maps it to a QuasaRoLicenseInfo. A
 * missing license file or a null license gives null. Restriction entries fill in the site limit,
 * expiry date and demo status, and failed entry validations are joined into
 * ValidationErrorMessage. Any other exception becomes an info that carries only the exception
 * message, which makes it invalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EpiLicensing = EPiServer.Licensing;

namespace QuasaRo.Core.License
{
	public class EpiserverLicenseProvider : ILicenseProvider
	{
		public QuasaRoLicenseInfo GetLicense()
		{
			try
			{
				EpiLicensing.LicenseData epiLicense;

				try
				{
					epiLicense = EpiLicensing.LicenseRuntime.LoadLicense();
				}
				catch (EpiLicensing.LicenseException x)
				{
					// Only the "file does not exist" message means no license; any other
					// LicenseException is rethrown and ends in the outer catch.
					if (Regex.IsMatch(x.Message, @"^The license file .* does not exist$", RegexOptions.Singleline))
					{
						return null;
					}
					throw;
				}

				if (epiLicense == null)
				{
					return null;
				}

				var license = new QuasaRoLicenseInfo
				{
					LicenseSource = LicenseSources.Episerver,
					LicenseId = epiLicense.LicenseNumber,
					LicenseType = LicenseTypes.StandAlone
				};
				var invalid = new List<EpiLicensing.ValidationResult>();
				foreach (var restriction in epiLicense.Restrictions)
				{
					foreach (var entry in restriction.Entries)
					{
						if (entry is EpiLicensing.RestrictionTypes.MultiSiteRestriction)
						{
							// A Limit that is not an integer gives 0 sites, because of how
							// ParseLimit works.
							license.NoOfPublishingSites = ParseLimit((EpiLicensing.RestrictionTypes.MultiSiteRestriction) entry);
						}

						if (entry is EpiLicensing.RestrictionTypes.ValidToRestriction)
						{
							license.ValidTo = ((EpiLicensing.RestrictionTypes.ValidToRestriction) entry).Date;
						}

						if (entry is EpiLicensing.RestrictionTypes.NotCommercialRestriction)
						{
							license.Description = ((EpiLicensing.RestrictionTypes.NotCommercialRestriction) entry).Description;
							// A non-commercial entry turns the StandAlone default into Demo and
							// copies its description.
							license.LicenseType = LicenseTypes.Demo;
						}

						// We don't currently support version restrictions
						if (!(entry is EpiLicensing.RestrictionTypes.VersionRestriction))
						{
							// Every entry except version restrictions is validated, including
							// those mapped above. Failures are collected rather than thrown, so
							// all problems are reported together.
							var result = entry.Validate();
							if (!result.IsValid)
							{
								invalid.Add(result);
							}
						}
					}
				}
				
				if (invalid.Count > 0)
				{
					// Messages within one result are joined with ", ", and then the results are
					// joined the same way. For example, results ["expired"] and ["too many sites",
					// "wrong host"] give "expired, too many sites, wrong host".
					var errorMessage = invalid.Select(v => v.Messages.Aggregate((a, b) => a + ", " + b)).Aggregate((a, b) => a + ", " + b);
					// The message makes IsValid false, while the fields parsed above stay filled.
					license.ValidationErrorMessage = errorMessage;
				}
				return license;
			}
			catch (Exception e)
			{
				// All fields except the message keep their defaults.
				return new QuasaRoLicenseInfo
				{
					ValidationErrorMessage = e.Message
				};
			}
		}

		private static int ParseLimit(EpiLicensing.RestrictionTypes.MultiSiteRestriction restriction)
		{
			int result;
			// When parsing fails, TryParse leaves result at 0.
			int.TryParse(restriction.Limit, out result);
			return result;

		}
	}
}
