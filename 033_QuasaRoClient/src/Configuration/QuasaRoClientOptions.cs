/*
 * Options for reaching the service: base, API and UI URLs, current-user and SDK credentials, a
 * publish identifier, media URL bases, client cache settings and the API version. The Get methods
 * derive the effective values from whichever URLs or identifier sources are set, throwing a
 * configuration exception when no URL is available.
 */
using System;
using QuasaRo.Common;
using QuasaRo.Common.Configuration;
using QuasaRo.Common.Data;

namespace QuasaRo.Client.Configuration
{
    /// <summary>
    /// Bound from the "QuasaRo:Client" configuration section.
    /// </summary>
    public class QuasaRoClientOptions
    {
        public const string ConfigurationSectionName = "QuasaRo:Client";

        public Uri Url { get; set; }

        public Uri ApiUrl { get; set; }

        public Uri UiUrl { get; set; }

        public CredentialsOptions CurrentUser { get; set; }

        public CredentialsOptions SdkUser { get; set; }

        public string PublishIdentifier { get; set; }

        public Func<string> PublishIdentifierGenerator { get; set; }

        public string DefaultPublishedMediaUrlBase { get; set; }

        public string DefaultMediaUrlBase { get; set; }

        public ClientCacheOptions ClientCache { get; set; } = new ClientCacheOptions();

        public ApiVersion ApiVersion { get; set; } = ApiVersion.V2;

        public Uri GetApiUri()
        {
            if (ApiUrl != null)
            {
                return ApiUrl;
            }

            // Precedence is ApiUrl, then Url, then UiUrl. "./apiv2/" resolves against the base
            // path: a path ending in /app/ gives /app/apiv2/, while /app without the slash gives
            // /apiv2/.
            if (Url != null)
            {
                return new Uri(Url, "./apiv2/");
            }

            if (UiUrl != null)
            {
                return new Uri(UiUrl, "./apiv2/");
            }

            throw new QuasaRoConfigurationException("Missing configuration for QuasaRo:Client:Url");
        }

        public Uri GetUiUri()
        {
            if (UiUrl != null)
            {
                return UiUrl;
            }

            if (Url != null)
            {
                return Url;
            }

            throw new QuasaRoConfigurationException("Missing configuration for QuasaRo:Client:Url");
        }

        /// <summary>
        /// A generator, when set, is called on every request for the identifier and wins over the
        /// fixed PublishIdentifier.
        /// </summary>
        public string GetPublishIdentifier()
        {
            if (PublishIdentifierGenerator != null)
            {
                return PublishIdentifierGenerator.Invoke();
            }

            return PublishIdentifier;
        }

        /// <summary>
        /// Copies values from another instance through
        /// ConfigurationProviderUtil.CopyPropertyValues, with this object as the target.
        /// </summary>
        public void ReadFrom(QuasaRoClientOptions configOptions)
        {
            ConfigurationProviderUtil.CopyPropertyValues(configOptions, this);
        }
    }
}
