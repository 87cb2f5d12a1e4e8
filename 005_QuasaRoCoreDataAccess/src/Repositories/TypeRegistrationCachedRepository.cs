/*
 * Wraps an ITypeRegistrationRepository and forwards each call to it. After writes it raises cache
 * events so cached type registrations can be refreshed. Reads pass straight through uncached.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    class TypeRegistrationCachedRepository : IvCachedRepositoryBase<ITypeRegistrationRepository>, ITypeRegistrationRepository
    {
        public TypeRegistrationCachedRepository(ITypeRegistrationRepository repository) : base(repository) { }

        public virtual void Store(DbTypeRegistration item)
        {
            Repository.Store(item);
            // The event carries the item's Id after the inner Store has run, so a newly created
            // item is reported with its assigned id.
            if (item != null) NotifyCacheChange(CacheEventType.TypeRegistrationModified, item.Id);
        }

        public virtual DbTypeRegistration Get(Type type) => Repository.Get(type);

        public virtual bool Delete(int id)
        {
            // No event is raised when the inner repository reports that nothing was deleted.
            if (!Repository.Delete(id)) return false;
            NotifyCacheChange(CacheEventType.TypeRegistrationDeleted, id);
            return true;
        }

        public virtual Task<bool> DeleteAsync(int id)
        {
            // This runs the synchronous Delete and wraps its result, so the task is already
            // completed when returned.
            return Task.FromResult(Delete(id));
        }

        public virtual void DeleteAll()
        {
            Repository.DeleteAll();
            // A null key is used because every registration is affected rather than one id.
            NotifyCacheChange(CacheEventType.TypeRegistrationDeleted, null);
        }

        public virtual async Task DeleteAllAsync()
        {
            await Repository.DeleteAllAsync();
            NotifyCacheChange(CacheEventType.TypeRegistrationDeleted, null);
        }

        public virtual List<DbTypeRegistration> GetAll() => Repository.GetAll();

        public virtual DbTypeRegistration GetById(int id) => Repository.GetById(id);
    }
}
