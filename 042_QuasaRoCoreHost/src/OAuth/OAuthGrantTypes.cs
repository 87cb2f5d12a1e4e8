/*
 * Holds the grant_type values for password, client credentials and refresh token grants as
 * compile-time constants.
 */
namespace QuasaRo.Core.Host.OAuth
{
    public static class OAuthGrantTypes
    {
        public const string Password = "password";
        public const string ClientCredentials = "client_credentials";
        public const string RefreshToken = "refresh_token";
    }
}
