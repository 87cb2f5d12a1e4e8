/*
 * Wraps another consent-user repository and forwards each call to it through the base class's
 * Repository property, adding cache-change notifications around writes. Reads and queries return
 * the inner result unchanged. Each notifying method calls NotifyCacheChange only after the inner
 * call returns, so an exception from the inner repository leaves no notification. Deletes report
 * Removed, creates report Added, and updates and token generation report Modified, keyed by the
 * affected id.
 */
using QuasaRo.Common.Data;

namespace QuasaRo.Core.DataAccess.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using Microsoft.OData.UriParser;

    using QuasaRo.Core.Common.DbEntities;

    internal class ConsentUserCachedRepository : IvCachedRepositoryBase<IConsentUserRepository>, IConsentUserRepository
    {
        public ConsentUserCachedRepository(IConsentUserRepository repository)
            : base(repository)
        {
        }

        /// <summary>
        /// Notifies only when the inner delete reports true, so deleting an id the inner repository
        /// rejects raises nothing.
        /// </summary>
        public virtual bool Delete(int id)
        {
            var result = Repository.Delete(id);

            if (result)
            {
                NotifyCacheChange(CacheEventType.Removed, id);
            }

            return result;
        }

        public virtual async Task<bool> DeleteAsync(int id)
        {
            var result = await Repository.DeleteAsync(id).ConfigureAwait(false);

            if (result)
            {
                NotifyCacheChange(CacheEventType.Removed, id);
            }

            return result;
        }

        public virtual void DeleteAll()
        {
            Repository.DeleteAll();
            // No id is passed here, because the whole set was removed rather than a single user.
            NotifyCacheChange(CacheEventType.Removed);
        }

        public virtual async Task DeleteAllAsync()
        {
            await Repository.DeleteAllAsync().ConfigureAwait(false);
            NotifyCacheChange(CacheEventType.Removed);
        }

        public virtual List<DbConsentUser> GetAll()
        {
            return Repository.GetAll();
        }

        public virtual DbConsentUser GetById(int id)
        {
            return Repository.GetById(id);
        }

        public virtual void Create(DbConsentUser item)
        {
            Repository.Create(item);
            // item.Id is read after the inner create returns, so an id assigned during that call
            // is the one reported.
            NotifyCacheChange(CacheEventType.Added, item.Id);
        }
        
        public virtual void Update(DbConsentUser item)
        {
            Repository.Update(item);
            NotifyCacheChange(CacheEventType.Modified, item.Id);
        }

        public virtual DbConsentUser Update(int id, Func<DbConsentUser, bool> updateAction)
        {
            var result = Repository.Update(id, updateAction);
            // Unlike the async overload, this raises Modified whatever the update action returned.
            NotifyCacheChange(CacheEventType.Modified, id);

            return result;
        }

        public virtual async Task CreateAsync(DbConsentUser item)
        {
            await Repository.CreateAsync(item).ConfigureAwait(false);
            NotifyCacheChange(CacheEventType.Added, item.Id);
        }

        public virtual Task<List<DbConsentUser>> GetAllAsync()
        {
            return Repository.GetAllAsync();
        }

        public virtual Task<DbConsentUser> GetByIdAsync(int id)
        {
            return Repository.GetByIdAsync(id);
        }

        public virtual async Task UpdateAsync(DbConsentUser item)
        {
            await Repository.UpdateAsync(item).ConfigureAwait(false);
            NotifyCacheChange(CacheEventType.Modified, item.Id);
        }

        public virtual async Task<DbConsentUser> UpdateAsync(int id, Func<DbConsentUser, bool> updateAction)
        {
            // Captured by the wrapping lambda to learn whether the caller's action changed the
            // user. If the inner repository never invokes the action, for example when no user has
            // this id, it stays false and no notification is sent.
            var updated = false;
            var result = await Repository.UpdateAsync(id, user =>
            {
                // Passes the caller's result through unchanged, so the inner repository sees the
                // same true or false it would have seen without the wrapper.
                updated = updateAction(user);
                return updated;
            })
            .ConfigureAwait(false);

            // For example, an action returning false for user 5 still returns the inner result but
            // raises no Modified event for 5.
            if (updated)
            {
                NotifyCacheChange(CacheEventType.Modified, id);
            }

            return result;
        }

        public virtual Task<DbConsentUser> GetAsync(int id)
        {
            return Repository.GetAsync(id);
        }

        public virtual Task<DbConsentUser> GetByEmailAsync(string email)
        {
            return Repository.GetByEmailAsync(email);
        }

        /// <summary>
        /// Modified is raised for the user after the new token has been stored.
        /// </summary>
        public virtual async Task<DbConsentUser> GenerateNewAccessTokenAsync(int userId, DateTimeOffset expires)
        {
            var result = await Repository.GenerateNewAccessTokenAsync(userId, expires).ConfigureAwait(false);
            // Raised for userId without inspecting result, so a null return still produces the
            // event.
            NotifyCacheChange(CacheEventType.Modified, userId);

            return result;
        }

        public virtual Task<DbConsentUser> GetByAuthTokenAsync(string authToken)
        {
            return Repository.GetByAuthTokenAsync(authToken);
        }

        public virtual Task<ODataResponse<DbConsentUser>> QueryAsync(ODataUriParser parser)
        {
            return Repository.QueryAsync(parser);
        }

        /// <summary>
        /// Lookups such as this one and GetByAuthTokenAsync pass straight through and add no cache
        /// behaviour of their own.
        /// </summary>
        public virtual IList<DbConsentUser> GetByState(ConsentStatus status)
        {
            return Repository.GetByState(status);
        }
        
        public virtual Task<bool> IsDeleteCompleteAsync(int consentUserId)
        {
            return Repository.IsDeleteCompleteAsync(consentUserId);
        }

        public virtual DbConsentUser GetNextDeleted()
        {
            return Repository.GetNextDeleted();
        }
        
        public virtual void DeletePermanently(int id)
        {
            Repository.DeletePermanently(id);
        }
    }
}
