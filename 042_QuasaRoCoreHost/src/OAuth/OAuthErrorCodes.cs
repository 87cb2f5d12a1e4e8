/*
 * Names the code strings placed in the error member of an OAuth error response; OAuthException
 * subclasses pass one each to the base constructor.
 */
namespace QuasaRo.Core.Host.OAuth
{
    internal static class OAuthErrorCodes
    {
        public static string InvalidRequest = "invalid_request";
        public static string InvalidClient = "invalid_client";
        public static string InvalidGrant = "invalid_grant";
        public static string UnauthorizedClient = "unauthorized_client";
        public static string UnsupportedGrantType = "unsupported_grant_type";
        public static string InvalidScope = "invalid_scope";
    }
}
