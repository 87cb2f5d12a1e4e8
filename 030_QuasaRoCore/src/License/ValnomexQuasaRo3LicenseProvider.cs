using QuasaRo.Core.License.Valnomex;

namespace QuasaRo.Core.License
{
	public class ValnomexQuasaRo3LicenseProvider : ILicenseProvider
	{
		public QuasaRoLicenseInfo GetLicense()
		{
			// Returns null when no file or no "QuasaRo" entry exists. Otherwise the license is
			// always reported invalid.
			if (!LicenseRuntime.LicenseFileExists)
				return null;

			if (LicenseRuntime.GetLicenseData("QuasaRo") == null)
				return null;

			return new QuasaRoLicenseInfo
			{
				ValidationErrorMessage = "Found a license for QuasaRo 3. You need to upgrade this license to be able to use it with the current version"
			};

		}
	}
}
