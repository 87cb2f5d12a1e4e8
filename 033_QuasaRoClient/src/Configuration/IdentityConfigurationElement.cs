/*
 * Configuration element holding a required key and secret. ToOptions in ClientConfigurationSection
 * copies these into CredentialsOptions as username and password.
 */
using System.Configuration;

namespace QuasaRo.Client.Configuration
{
    public class IdentityConfigurationElement : ConfigurationElement
    {
        private const string KeyPropertyName = "key";
        private const string SecretPropertyName = "secret";

        [ConfigurationProperty(KeyPropertyName, IsRequired = true)]
        public string Key
        {
            get => this[KeyPropertyName] as string;
            set => this[KeyPropertyName] = value;
        }

        [ConfigurationProperty(SecretPropertyName, IsRequired = true)]
        public string Secret
        {
            get => this[SecretPropertyName] as string;
            set => this[SecretPropertyName] = value;
        }
    }
}
