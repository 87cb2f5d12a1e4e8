/*
 * Authenticates and administers client identities, each a key with a hashed secret.
 * ValidateIdentity and LookupIdentity read the identity from the application instance cache and
 * check the secret against its stored hash. Create, Update and Delete require Administrator, write
 * through ClientIdentityRepository, and then raise a matching event on CacheEventHub with the
 * identity id. Reading clients also needs Administrator, but the data comes from the cache.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Security;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.Service.Util;

namespace QuasaRo.Core.Service
{
    class ClientIdentityService : ServiceBase, QuasaRo.Core.Common.Services.IClientIdentityService
    {
        public ClientIdentityService(IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory) : base(serviceContext, serviceFactory, repositoryFactory)
        {
        }

        public virtual bool ValidateIdentity(string key, string secret)
        {
            // An empty key or secret fails before any lookup; an unknown key or a wrong secret
            // also yields false.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(secret)) return false;

            var identity = ApplicationInstance.GetDbClientIdentity(key);

            return identity != null && PasswordUtil.ValidatePassword(secret, identity.PasswordHash);
        }

        public virtual DbClientIdentity LookupIdentity(string key, string secret)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(secret)) return null;

            var identity = ApplicationInstance.GetDbClientIdentity(key);

            // Same checks as ValidateIdentity, but returns the stored entity on success and null
            // otherwise.
            if (identity != null && PasswordUtil.ValidatePassword(secret, identity.PasswordHash)) return identity;

            return null;
        }

        public virtual void Create(ClientIdentity identity)
        {
            // The role check comes before the argument checks, so a non-administrator gets the
            // role error even for null input.
            ThrowUnlessRole(GlobalRoles.Administrator);

            if (identity == null) throw new ArgumentNullException(nameof(identity));
            if (string.IsNullOrEmpty(identity.Id)) throw new ArgumentException("You must provide a valid key", nameof(identity));
            if (string.IsNullOrEmpty(identity.Password)) throw new ArgumentException("You must provide a valid secret", nameof(identity));

            // Only the hash from PasswordUtil.CreateHash is stored, never the plain password.
            var dbIdentity = new DbClientIdentity(identity)
            {
                PasswordHash = PasswordUtil.CreateHash(identity.Password)
            };

            ClientIdentityRepository.Create(dbIdentity);
            // The event is raised after the repository create and uses the entity's Id.
            DataAccess.Repositories.CacheEventHub.Instance.Notify(this, DataAccess.Repositories.CacheEventType.ClientIdentityCreated, dbIdentity.Id);
        }

        public virtual UserInfo CurrentUserInfo()
        {
            var user = CurrentUser;

            var userInfo = new UserInfo(user);

            // ImpersonatingClient is set only when the current user is a CoreUser.
            if (user is CoreUser coreUser)
            {
                userInfo.ImpersonatingClient = coreUser.ImpersonatingClient;
            }

            return userInfo;
        }

        public virtual ClientIdentity GetClient(string id)
        {
            this.ThrowUnlessRole(GlobalRoles.Administrator);
            return ApplicationInstance.GetClientIdentity(id);
        }

        public virtual IList<ClientIdentity> GetAll()
        {
            this.ThrowUnlessRole(GlobalRoles.Administrator);
            return ApplicationInstance.GetClientIdentities();
        }

        public virtual void Update(ClientIdentity clientIdentity)
        {
            this.ThrowUnlessRole(GlobalRoles.Administrator);
            if (clientIdentity == null) throw new ArgumentNullException(nameof(clientIdentity));

            // The callback edits the loaded row; if the row is missing it throws, which stops the
            // call before the event is raised.
            this.ClientIdentityRepository.Update(clientIdentity.Id, dbClientIdentity =>
            {
                if (dbClientIdentity == null)
                {
                    throw new ArgumentException("No ClientIdentity with the supplied id was found", nameof(clientIdentity));
                }
                dbClientIdentity.AllowImpersonate = clientIdentity.AllowImpersonate;
                dbClientIdentity.ApplicationName = clientIdentity.ApplicationName;
                dbClientIdentity.Author = clientIdentity.Author;
                dbClientIdentity.RedirectUrl = clientIdentity.RedirectUrl;
                // A null or empty password keeps the existing hash, so an update without a
                // password does not reset the secret.
                if (!string.IsNullOrEmpty(clientIdentity.Password))
                {
                    dbClientIdentity.PasswordHash = PasswordUtil.CreateHash(clientIdentity.Password);
                }
                // Config is taken from a fresh entity built from the input, so it is derived the
                // same way as in Create.
                var dbId = new DbClientIdentity(clientIdentity);
                dbClientIdentity.Config = dbId.Config;
                return true;
            });
            // Raised only after the repository update returns without throwing.
            DataAccess.Repositories.CacheEventHub.Instance.Notify(this, DataAccess.Repositories.CacheEventType.ClientIdentityModified, clientIdentity.Id);
        }

        public virtual void Delete(string id)
        {
            this.ThrowUnlessRole(GlobalRoles.Administrator);
            this.ClientIdentityRepository.Delete(id);
            // The notification follows the delete and uses the same id.
            DataAccess.Repositories.CacheEventHub.Instance.Notify(this, DataAccess.Repositories.CacheEventType.ClientIdentityDeleted, id);
        }

    }
}
