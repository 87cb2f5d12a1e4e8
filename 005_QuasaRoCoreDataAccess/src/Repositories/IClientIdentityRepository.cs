using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Defines repository for client identities.
    /// </summary>
    public interface IClientIdentityRepository : ICrudRepository<DbClientIdentity, string>
    {
        /// <summary>
        /// Gets client identity with specified username.
        /// </summary>
        /// <param name="username">Username of client identity.</param>
        /// <returns>Client identity or null.</returns>
        [System.Obsolete("Use IApplicationInstanceCache.GetDbClientIdentity instead")]
        DbClientIdentity GetByUsername(string username);
    }
}
