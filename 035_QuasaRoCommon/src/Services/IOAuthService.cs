namespace QuasaRo.Common.Services
{
    /// <summary>
    /// IOAuthService Interface
    /// </summary>
    public interface IOAuthService : IService
    {
        /// <summary>
        /// Registers the authorization token.
        /// </summary>
        /// <param name="authToken">The authorization token.</param>
        /// <returns>
        /// string - containing the unique Id.
        /// </returns>
        string RegisterAuthorizationToken(Data.OAuthAuthorizationToken authToken);

        /// <summary>
        /// Determines whether [is user allowed client access].
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="clientId">The client identifier.</param>
        /// <returns>
        ///   <c>true</c> if [is user allowed client access] [the specified username]; otherwise, <c>false</c>.
        /// </returns>
        bool HasUserAllowedClientAccess(string username, string clientId);
    }
}
