/*
 * Carries license details from any provider. A license counts as valid exactly when
 * ValidationErrorMessage is null, so any message, even an empty one, makes it invalid.
 */
using System;

namespace QuasaRo.Core.License
{
	public class QuasaRoLicenseInfo
	{
		public bool IsValid { get { return ValidationErrorMessage == null; } }
		public string ValidationErrorMessage { get; set; }
		public int NoOfPublishingSites { get; set; }
		public LicenseTypes LicenseType { get; set; }
		public DateTime? ValidTo { get; set; }
		public LicenseSources LicenseSource { get; set; }
		public string LicenseId { get; set; }
		public string Description { get; set; }
	}
}
