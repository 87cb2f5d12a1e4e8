namespace QuasaRo.Common.Data
{
    using System.Collections.Generic;

    /// <summary>
    /// Represents an OAuth 2.0 authorization token object.
    /// </summary>
    [System.Serializable]
    public class OAuthAuthorizationToken
    {
        /// <summary>
        /// Gets or sets the client id requesting the authorization token.
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Gets or sets the redirect URI.
        /// </summary>
        public string RedirectUri { get; set; }

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Gets or sets the roles.
        /// </summary>
        public IList<string> Roles { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="OAuthAuthorizationToken" /> class.
        /// </summary>
        public OAuthAuthorizationToken()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OAuthAuthorizationToken" /> class.
        /// </summary>
        /// <param name="oAuthAuthorizationToken">The o auth authorization token.</param>
        public OAuthAuthorizationToken(OAuthAuthorizationToken oAuthAuthorizationToken)
        {
            ClientId = oAuthAuthorizationToken.ClientId;
            RedirectUri = oAuthAuthorizationToken.RedirectUri;
            Username = oAuthAuthorizationToken.Username;
            // Roles is copied into a new list so changes to the copy's roles never reach the
            // source token. The string members are shared, which is harmless because strings are
            // immutable. A source with null Roles makes this constructor throw
            // ArgumentNullException, and a null source throws NullReferenceException at the first
            // line.
            Roles = new List<string>(oAuthAuthorizationToken.Roles);
        }
    }
}
