using Newtonsoft.Json;

namespace QuasaRo.Common.Security
{
    /// <summary>
    /// The OAuth token endpoint's answer (RFC 6749 section 5.1).
    /// </summary>
    public class AccessToken
    {
        [JsonProperty("access_token")]
        public string Token { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        /// <summary>
        /// Lifetime in seconds.
        /// </summary>
        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }
    }
}
