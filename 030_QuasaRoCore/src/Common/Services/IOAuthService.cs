using System;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Security.OAuth;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// The o auth service.
    /// </summary>
    public interface IOAuthService : IService
    {
        /// <summary>
        /// Registers an authorization token.
        /// </summary>
        /// <param name="authToken">The authorization token.</param>
        /// <returns>
        /// the pin code
        /// </returns>
        string RegisterAuthorizationToken(QuasaRo.Core.Common.Data.OAuthAuthorizationToken authToken);

        /// <summary>
        /// Determines whether has user [allowed client access].
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="clientId">The client id.</param>
        /// <returns>
        /// True if client access is allowed otherwise false.
        /// </returns>
        bool HasUserAllowedClientAccess(string username, string clientId);

        /// <summary>
        /// Register a pin code for a client.
        /// </summary>
        /// <param name="clientId">The client id, that shall be allowed to use the pin code.</param>
        /// <returns>
        /// A new pin code.
        /// </returns>
        string RegisterPinCode(string clientId);

        /// <summary>
        /// Marks a pin code as not reusable
        /// </summary>
        /// <param name="pin">The pin code.</param>
        void DisablePinCode(string pin);

        /// <summary>
        /// The authentication information from the pin code.
        /// </summary>
        /// <param name="pin">The pin.</param>
        /// <returns>
        /// quite obviously, the authentication information.
        /// </returns>
        OAuthAuthorizationInfo GetAuthorizationInfo(string pin);

        /// <summary>
        /// Gets the client id by pin.
        /// </summary>
        /// <param name="pin">The pin.</param>
        /// <returns>
        /// The client id.
        /// </returns>
        string GetClientIdByPin(string pin);
        
        /// <summary>
        /// Deletes the specified client identity and resource owner.
        /// </summary>
        /// <param name="clientIdentity">The client identity.</param>
        /// <param name="resourceOwner">The resource owner.</param>
        void Delete(string clientIdentity, string resourceOwner);
        /// <summary>
        /// Returns a refresh token for this client and identity ticket, creating one when needed. A
        /// null expiry is accepted.
        /// </summary>
        DbOAuthRefreshToken EnsureRefreshToken(string clientIdentity, IdentityTicket identityTicket, DateTime? expires);
    }
}
