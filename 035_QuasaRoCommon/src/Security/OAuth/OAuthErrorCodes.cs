namespace QuasaRo.Common.Security.OAuth
{
    /// <summary>
    /// The standard OAuth 2.0 error codes (RFC 6749 sections 4.1.2.1 and 5.2).
    /// </summary>
    public static class OAuthErrorCodes
    {
        public const string InvalidRequest = "invalid_request";
        public const string InvalidClient = "invalid_client";
        public const string InvalidGrant = "invalid_grant";
        public const string UnauthorizedClient = "unauthorized_client";
        public const string UnsupportedGrantType = "unsupported_grant_type";
        public const string UnsupportedResponseType = "unsupported_response_type";
        public const string InvalidScope = "invalid_scope";
        public const string AccessDenied = "access_denied";
    }
}
