/*
 * Client-side IClientIdentityService that maps each member onto the inherited Post, keyed by
 * nameof of that member. Calls with no input send null, and Create, Update and Delete use the
 * untyped Post overload because they return nothing.
 */
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using System.Collections.Generic;

namespace QuasaRo.Client.Rest
{
    class ClientIdentityServiceClientProxy : ServiceClientProxyBase, IClientIdentityService
    {
        public ClientIdentityServiceClientProxy(QuasaRoClientOptions options, IAuthTokenUtil authUtil) : base(options, authUtil)
        {
        }

        public UserInfo CurrentUserInfo()
        => Post<UserInfo>(nameof(IClientIdentityService.CurrentUserInfo), null);

        /// <summary>
        /// The string id is passed as the whole payload without wrapping.
        /// </summary>
        public ClientIdentity GetClient(string id)
        => Post<ClientIdentity>(nameof(IClientIdentityService.GetClient), id);

        public IList<ClientIdentity> GetAll()
        => Post<IList<ClientIdentity>>(nameof(IClientIdentityService.GetAll), null);

        /// <summary>
        /// Create and Update send the same ClientIdentity object and differ only in the operation
        /// name.
        /// </summary>
        public void Create(ClientIdentity clientIdentity)
        => Post(nameof(IClientIdentityService.Create), clientIdentity);

        public void Update(ClientIdentity clientIdentity)
        => Post(nameof(IClientIdentityService.Update), clientIdentity);

        public void Delete(string id)
        => Post(nameof(IClientIdentityService.Delete), id);
    }
}
