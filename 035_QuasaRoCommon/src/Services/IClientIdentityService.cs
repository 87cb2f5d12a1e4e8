using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.Common.Services
{
    /// <summary>
    /// Helps to lookup information about users and clients
    /// </summary>
    /// <remarks>
    /// To make this information available see <see cref="IServiceFactory.GetService{T}"/> and specify <see cref="IClientIdentityService"/> as T
    /// </remarks>
    public interface IClientIdentityService : IService
    {
        /// <summary>
        /// Information about the current user.
        /// </summary>
        UserInfo CurrentUserInfo();

        /// <summary>
        /// Returns a client identity
        /// </summary>
        /// <param name="id">The id of the client</param>
        /// <returns>The client identified by the supplied id or null if no matching client was found</returns>
        ClientIdentity GetClient(string id);

        /// <summary>
        /// Returns all clients registered for this installation
        /// </summary>
        /// <returns>All clients registered for this installation</returns>
        IList<ClientIdentity> GetAll();

        /// <summary>
        /// Creates a client
        /// </summary>
        /// <param name="clientIdentity">The client to create</param>
        void Create(ClientIdentity clientIdentity);

        /// <summary>
        /// Updates a client
        /// </summary>
        /// <param name="clientIdentity">The client to update</param>
        void Update(ClientIdentity clientIdentity);

        /// <summary>
        /// Deletes a client
        /// </summary>
        /// <param name="id">The id of the client to delete</param>
        void Delete(string id);
    }
}
