/*
 * Holds configuration for locating and validating an X.509 certificate. The values are a file
 * name, a store name and location, an X509FindType with its find value, and a validation mode.
 * Each property reads and writes the element's property bag under its attribute name, and the
 * getters cast the stored value to the property's type.
 */
using System.Configuration;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Security;

namespace QuasaRo.Client.Configuration
{
	public class CertificateConfigurationElement : ConfigurationElement
	{
		private const string ValidationModePropertyName = "validationMode";
		private const string StoreNamePropertyName = "storeName";
		private const string FilenamePropertyName = "filename";
		private const string FindValuePropertyName = "findValue";
		private const string X509FindTypePropertyName = "x509FindType";
		private const string StoreLocationPropertyName = "storeLocation";

		/// <summary>
		/// None of these attributes is marked required, so a config entry may give only the subset
		/// it needs, such as just a file name or just the store lookup values.
		/// </summary>
		[ConfigurationProperty(FilenamePropertyName)]
		public string Filename
		{
			get { return (string)this[FilenamePropertyName]; }
			set { this[FilenamePropertyName] = value; }
		}

		[ConfigurationProperty(FindValuePropertyName)]
		public string FindValue
		{
			get { return (string)this[FindValuePropertyName]; }
			set { this[FindValuePropertyName] = value; }
		}

		[ConfigurationProperty(X509FindTypePropertyName)]
		public X509FindType X509FindType
		{
			get { return (X509FindType)this[X509FindTypePropertyName]; }
			set { this[X509FindTypePropertyName] = value; }
		}

		[ConfigurationProperty(StoreLocationPropertyName)]
		public StoreLocation StoreLocation
		{
			get { return (StoreLocation)this[StoreLocationPropertyName]; }
			set { this[StoreLocationPropertyName] = value; }
		}

		[ConfigurationProperty(StoreNamePropertyName)]
		public StoreName StoreName
		{
			get { return (StoreName)this[StoreNamePropertyName]; }
			set { this[StoreNamePropertyName] = value; }
		}

		/// <summary>
		/// When the attribute is absent, the configuration system converts the default text
		/// "ChainTrust" to the X509CertificateValidationMode value of that name.
		/// </summary>
		[ConfigurationProperty(ValidationModePropertyName, DefaultValue = "ChainTrust")]
		public X509CertificateValidationMode ValidationMode
		{
			get { return (X509CertificateValidationMode)this[ValidationModePropertyName]; }
			set { this[ValidationModePropertyName] = value; }
		}
	}
}
