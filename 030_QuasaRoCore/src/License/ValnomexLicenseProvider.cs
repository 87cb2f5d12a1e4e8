/*
 * Maps the "QuasaRo Standalone" entry of the Valnomex license file to a QuasaRoLicenseInfo, or
 * returns null when the file or the entry is missing. Demo and developer licenses get 5 publishing
 * sites, and others get -1. Any exception, including one from the final validation, yields an info
 * that holds only its message.
 */
using System;
using QuasaRo.Core.License.Valnomex;

namespace QuasaRo.Core.License
{
	public class ValnomexLicenseProvider : ILicenseProvider
	{
		public QuasaRoLicenseInfo GetLicense()
		{
			if (!LicenseRuntime.LicenseFileExists)
				return null;

			try
			{
				var quasaRoLicence = LicenseRuntime.GetLicenseData("QuasaRo Standalone");

				if (quasaRoLicence == null) return null;

				var license = new QuasaRoLicenseInfo();

				// Demo is checked first, so a license flagged as both demo and developer is
				// reported as Demo.
				if (quasaRoLicence.IsDemoLicense)
				{
					license.LicenseType = LicenseTypes.Demo;
					license.NoOfPublishingSites = 5;
				}
				else if (quasaRoLicence.IsDeveloperLicense)
				{
					license.LicenseType = LicenseTypes.Developer;
					license.NoOfPublishingSites = 5;
				}
				else
				{
					license.LicenseType = LicenseTypes.StandAlone;
					license.NoOfPublishingSites = -1;
				}
				license.ValidTo = quasaRoLicence.ValidTo;
				license.LicenseSource = LicenseSources.Valnomex;
				license.LicenseId = quasaRoLicence.LicenseId.ToString();

				// Check if the license is valid
				LicenseRuntime.ValidateLicenseData(quasaRoLicence);

				// This is reached only when validation did not throw, so the info has no error
				// message.
				return license;
			}
			catch (Exception e)
			{
				return new QuasaRoLicenseInfo
				{
					ValidationErrorMessage = e.Message
				};
			}
		}
	}
}
