/*
 * Identity element that adds an optional publishingIdentifier attribute to the required key and
 * secret inherited from IdentityConfigurationElement.
 */
using System.Configuration;

namespace QuasaRo.Client.Configuration
{
    public class SdkIdentityConfigurationElement : IdentityConfigurationElement
    {
        private const string PublishingIdentifierName = "publishingIdentifier";

        [ConfigurationProperty(PublishingIdentifierName, IsRequired = false)]
        public string PublishingIdentifier
        {
            get => this[PublishingIdentifierName] as string;
            set => this[PublishingIdentifierName] = value;
        }
    }
}
