using System.Collections.Generic;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Cached repository for consent agreements
    /// </summary>
    internal class ConsentAgreementCachedRepository : IvCachedRepositoryBase<IConsentAgreementRepository>,
                                                      IConsentAgreementRepository
    {

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="repository">Repository</param>
        public ConsentAgreementCachedRepository(IConsentAgreementRepository repository) : base(repository)
        {
        }

        /// <summary>
        /// Delete entity
        /// </summary>
        /// <param name="id">Id</param>
        /// <returns></returns>
        public virtual bool Delete(int id)
        {
            // A cache notice is sent only when the inner repository reports that a row was
            // deleted, so deleting a missing id raises no notice.
            bool deleted = Repository.Delete(id);
            if (deleted)
            {
                NotifyCacheChange(CacheEventType.DeleteConsentAgreement, id);
            }

            return deleted;
        }

        /// <summary>
        /// Delete entity
        /// </summary>
        /// <param name="id">Id</param>
        /// <returns></returns>
        public virtual async System.Threading.Tasks.Task<bool> DeleteAsync(int id)
        {
            bool deleted = await Repository.DeleteAsync(id);
            if (deleted)
            {
                NotifyCacheChange(CacheEventType.DeleteConsentAgreement, id);
            }

            return deleted;
        }

        /// <summary>
        /// Delete all agreements
        /// </summary>
        public virtual void DeleteAll()
        {
            Repository.DeleteAll();
            // Deleting everything notifies without an id, so listeners treat it as a change to
            // every agreement.
            NotifyCacheChange(CacheEventType.DeleteConsentAgreement);
        }

        /// <summary>
        /// Delete all agreements
        /// </summary>
        public virtual async System.Threading.Tasks.Task DeleteAllAsync()
        {
            await Repository.DeleteAllAsync();
            NotifyCacheChange(CacheEventType.DeleteConsentAgreement);
        }

        /// <summary>
        /// Get all data
        /// </summary>
        /// <returns></returns>
        public virtual List<DbConsentAgreement> GetAll()
        {
            // Reads go straight to the wrapped repository; this class only adds notices after
            // writes.
            return Repository.GetAll();
        }

        /// <summary>
        /// Get entity by ID
        /// </summary>
        /// <param name="id">Id</param>
        /// <returns></returns>
        public virtual DbConsentAgreement GetById(int id)
        {
            return Repository.GetById(id);
        }

        /// <summary>
        /// Create entity
        /// </summary>
        /// <param name="item">Item to save</param>
        public virtual void Create(DbConsentAgreement item)
        {
            Repository.Create(item);
            // item.Id is read after Create, so the notice carries the id assigned during the save.
            NotifyCacheChange(CacheEventType.CreateConsentAgreement, item.Id);
        }

        /// <summary>
        /// Update entity
        /// </summary>
        /// <param name="item">Item to save</param>
        public virtual void Update(DbConsentAgreement item)
        {
            Repository.Update(item);
            NotifyCacheChange(CacheEventType.UpdateConsentAgreement, item.Id);
        }

        /// <summary>
        /// Update item but only when updateAction makes updates to item
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="updateAction">Update action</param>
        /// <returns></returns>
        public virtual DbConsentAgreement Update(int id, System.Func<DbConsentAgreement, bool> updateAction)
        {
            // Unlike the async overload, this one notifies even when updateAction returns false
            // and nothing changed.
            var u = Repository.Update(id, updateAction);
            NotifyCacheChange(CacheEventType.UpdateConsentAgreement, id);

            return u;
        }

        /// <summary>
        /// Ensure that objects with specified IDs are locked
        /// </summary>
        /// <param name="ids">Object IDs</param>
        /// <returns></returns>
        public virtual async System.Threading.Tasks.Task<bool> EnsureLockedAsync(List<int> ids)
        {
            // The notice has no id because several agreements may have been locked. It is sent
            // only when the inner call reports a change.
            bool updated = await Repository.EnsureLockedAsync(ids);
            if (updated)
            {
                NotifyCacheChange(CacheEventType.UpdateConsentAgreement);
            }

            return updated;
        }

        /// <summary>
        /// Create entity
        /// </summary>
        /// <param name="item">Item to save</param>
        public virtual async System.Threading.Tasks.Task CreateAsync(DbConsentAgreement item)
        {
            await Repository.CreateAsync(item);
            NotifyCacheChange(CacheEventType.CreateConsentAgreement, item.Id);
        }

        /// <summary>
        /// Get all data
        /// </summary>
        /// <returns></returns>
        public virtual System.Threading.Tasks.Task<List<DbConsentAgreement>> GetAllAsync()
        {
            return Repository.GetAllAsync();
        }

        /// <summary>
        /// Get entity by ID
        /// </summary>
        /// <param name="id">Id</param>
        /// <returns></returns>
        public virtual System.Threading.Tasks.Task<DbConsentAgreement> GetByIdAsync(int id)
        {
            return Repository.GetByIdAsync(id);
        }

        /// <summary>
        /// Update entity
        /// </summary>
        /// <param name="item">Item to save</param>
        public virtual async System.Threading.Tasks.Task UpdateAsync(DbConsentAgreement item)
        {
            await Repository.UpdateAsync(item);
            NotifyCacheChange(CacheEventType.UpdateConsentAgreement, item.Id);
        }

        /// <summary>
        /// Update agreement but only when updateAction makes updates to item
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="updateAction">Update action</param>
        /// <returns></returns>
        public virtual async System.Threading.Tasks.Task<DbConsentAgreement> UpdateAsync(int id, System.Func<DbConsentAgreement, bool> updateAction)
        {
            bool updated = false;
            // The callback records the result of updateAction so the notice is sent only when the
            // action actually changed the agreement.
            var update = await Repository.UpdateAsync(id, user => {
                updated = updateAction(user);
                return updated;
            });

            // If the inner repository never invokes the callback, updated stays false and no
            // notice is sent.
            if (updated)
            {
                NotifyCacheChange(CacheEventType.UpdateConsentAgreement, id);
            }

            return update;
        }
    }
}
