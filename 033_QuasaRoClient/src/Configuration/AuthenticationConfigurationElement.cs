/*
 * Configuration element that groups two child elements, sdkIdentity and currentUserIdentity. Each
 * is read from the base property bag by name and cast with as, so a value of another type yields
 * null.
 */
using System.Configuration;

namespace QuasaRo.Client.Configuration
{
	public class AuthenticationConfigurationElement : ConfigurationElement
	{
		private const string SdkIdentityPropertyName = "sdkIdentity";
		private const string CurrentUserIdentityPropertyName = "currentUserIdentity";

		[ConfigurationProperty(SdkIdentityPropertyName)]
		public SdkIdentityConfigurationElement SdkIdentity => base[SdkIdentityPropertyName] as SdkIdentityConfigurationElement;

		[ConfigurationProperty(CurrentUserIdentityPropertyName)]
		public IdentityConfigurationElement CurrentUserIdentity => base[CurrentUserIdentityPropertyName] as IdentityConfigurationElement;
	}
}
