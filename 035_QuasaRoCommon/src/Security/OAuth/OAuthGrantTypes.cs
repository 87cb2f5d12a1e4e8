namespace QuasaRo.Common.Security.OAuth
{
    /// <summary>
    /// Grant types used for dictating which kind of access is being requested from the authorization server
    /// </summary>
    /// <remarks>
    /// Source: <see href="https://www.oauth.com/oauth2-servers/access-tokens/"/>
    /// </remarks>
    public static class OAuthGrantTypes
    {
        /// <summary>
        /// User credentials are passed as parameters to a token endpoint
        /// </summary>
        /// <remarks>
        /// NOT RECOMMENDED
        /// </remarks>
        public const string Password = "password";

        /// <summary>
        /// For machine to machine authentication
        /// </summary>
        public const string ClientCredentials = "client_credentials";

        /// <summary>
        /// Allows a client to get a new token without any interaction from the resource owner
        /// </summary>
        public const string RefreshToken = "refresh_token";

        /// <summary>
        /// If the authorization server passes back an authorization code
        /// </summary>
        /// <remarks>
        /// Commonly associated with OpenID Connect      
        /// </remarks>
        public const string AuthorizationCode = "authorization_code";
    }
}
