using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DataAccess;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// The client Identity Service.
    /// </summary>
    public interface IClientIdentityService : QuasaRo.Common.Services.IClientIdentityService
    {
        /// <summary>
        /// Validate an identity.
        /// </summary>
        /// <param name="key">The client key.</param>
        /// <param name="secret">The client secret.</param>
        /// <returns>
        /// True if the credentials are valid otherwise false.
        /// </returns>
        [System.Obsolete("Use LookupIdentity instead")]
        bool ValidateIdentity(string key, string secret);

        /// <summary>
        /// Look up the client identity for the supplied key and secret.
        /// </summary>
        /// <param name="key">The id of the client identity.</param>
        /// <param name="secret">The secret of the client identity.</param>
        /// <returns>
        /// quite obviously, the client identity otherwise null
        /// </returns>
        DbClientIdentity LookupIdentity(string key, string secret);
    }
}
