using System;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// OAuth refresh token repository interface
    /// </summary>
    public interface IOAuthRefreshTokenRepository : IIvRepositoryBase
    {
        /// <summary>
        /// Creates OAuth refresh token.
        /// </summary>
        /// <param name="dbOAuthRefreshToken">OAuth refresh token to create.</param>
        void Create(DbOAuthRefreshToken dbOAuthRefreshToken);

        /// <summary>
        /// Gets OAuth refresh token by refresh token.
        /// </summary>
        /// <param name="refreshToken">Refresh token.</param>
        /// <returns>OAuth refresh token with given client identity.</returns>
        DbOAuthRefreshToken GetById(string refreshToken);

        /// <summary>
        /// Gets OAuth refresh token.
        /// </summary>
        /// <param name="clientIdentity">Client identity.</param>
        /// <param name="resourceOwner">Resource owner.</param>
        /// <returns>OAuth refresh token with given client identity and resource owner.</returns>
        DbOAuthRefreshToken GetByClientAndResourceOwner(string clientIdentity, string resourceOwner);

        /// <summary>
        /// Creates new refresh token.
        /// </summary>
        /// <remarks>Method removes existing refresh token with same client identity and resource owner.</remarks>
        /// <param name="clientIdentity">Client identity.</param>
        /// <param name="resourceOwner">Resource owner.</param>
        /// <param name="data">Refresh token data/payload.</param>
        /// <param name="expires">Refresh token expiry.</param>
        DbOAuthRefreshToken CreateRefreshToken(string clientIdentity, string resourceOwner, string data, DateTime? expires);

        /// <summary>
        /// Saves changes to an existing refresh token record.
        /// </summary>
        void Update(DbOAuthRefreshToken oAuthRefreshToken);

        /// <summary>
        /// Deletes the refresh token for a client identity and resource owner pair.
        /// CreateRefreshToken likewise replaces the existing token for the same pair, so each pair
        /// keeps at most one token. The same pair is the key used by GetByClientAndResourceOwner,
        /// so lookups and deletes stay consistent with creation.
        /// </summary>
        void Delete(string clientIdentity, string resourceOwner);
    }
}
