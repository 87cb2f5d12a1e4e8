/*
 * Holds the settings bound from configuration: the client credentials used for the token request,
 * the service base URL, whether server certificate checks are skipped, and an optional request
 * timeout.
 */
namespace Lantavan.Plus.Play.Client
{
    public class LantavanPlayClientOptions
    {
        /// <summary>
        /// Configuration section bound by AddLantavanPlayClient.
        /// </summary>
        public const string SectionName = "LantavanPlayClient";

        public string ClientId { get; set; }
        public string ClientSecret { get; set; }

        public string ServiceUrl { get; set; }

        public bool IgnoreSslErrors { get; set; }
        public int? Timeout { get; set; }
    }
}
