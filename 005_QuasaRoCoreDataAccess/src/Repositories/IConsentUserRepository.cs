using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.OData.UriParser;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Consent users are soft deleted through an isDeleted flag. GetNextDeleted yields one flagged
    /// user at a time so it can be purged with DeletePermanently, which ignores the flag.
    /// IsDeleteCompleteAsync is true only once the row is gone in both states.
    /// GenerateNewAccessTokenAsync issues a token that expires at the given time, and
    /// GetByAuthTokenAsync looks users up by that token.
    /// </summary>
    public interface IConsentUserRepository : ICrudRepository<DbConsentUser, int>
    {
        /// <summary>
        /// Get consent user with email.
        /// </summary>
        Task<DbConsentUser> GetByEmailAsync(string email);

        /// <summary>
        /// Generate new auth token for user.
        /// </summary>
        Task<DbConsentUser> GenerateNewAccessTokenAsync(int userId, System.DateTimeOffset expires);

        /// <summary>
        /// Get consent user by auth token.
        /// </summary>
        Task<DbConsentUser> GetByAuthTokenAsync(string authToken);

        /// <summary>
        /// Query database with given parser.
        /// </summary>
        Task<ODataResponse<DbConsentUser>> QueryAsync(ODataUriParser parser);

        /// <summary>
        /// Returns consent users with given <see cref="ConsentStatus"/>
        /// </summary>
        /// <param name="status">The state</param>
        /// <returns>Consent users with given <see cref="ConsentStatus"/></returns>
        IList<DbConsentUser> GetByState(ConsentStatus status);

        /// <summary>
        /// True if given consentUserId does not exist in the database either with isDeleted = false and isDeleted = true.
        /// </summary>
        Task<bool> IsDeleteCompleteAsync(int consentUserId);

        /// <summary>
        /// Return a user that has isDeleted == true.
        /// </summary>
        DbConsentUser GetNextDeleted();

        /// <summary>
        /// Delete consent user from the database permanently without obeying the isDeleted column.
        /// </summary>
        void DeletePermanently(int id);

        /// <summary>
        /// Get a not deleted consent user by id, null when none has the id.
        /// </summary>
        Task<DbConsentUser> GetAsync(int id);
    }
}
