/*
 * Pairs each create, update and delete of an int-keyed entity with an audit history row, and runs
 * both writes inside one required CoreTransactionScope so they are completed together. Each
 * operation builds a record through AuditUtil, sets Key1 to the entity id, and passes the
 * pre-change entity (for delete and update) to CreateAuditHistory. It adds the new state with
 * SetNewData and stores the record through AuditHistoryRepository before calling Complete. Bulk
 * deletes throw, and the sync and async variants follow the same step order.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Transactions;
using System;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Transactions;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Base class for repository that handles history.
    /// Override this to handle history in a more fine grained way (for example not saving value of large fields).
    /// Note! AuditCrudRepositoryBase suports any type that has Id as it's primary key.
    /// </summary>
    /// <typeparam name="T">Entity type</typeparam>
    internal abstract class AuditCrudRepositoryBase<T> : CrudRepositoryBase<T, int>
        where T : class, IItem<int>
    {
        /// <summary>
        /// Performs the CreateAsync operation.
        /// </summary>
        public override async Task CreateAsync(T item)
        {
            // An insert has no prior state, so no entity is passed when the record is built.
            var audit = AuditUtil.CreateAuditHistory<T>(AuditHistoryOperations.Insert);
            using (CoreTransactionScope scope = new CoreTransactionScope(TransactionScopeOption.Required, System.Data.IsolationLevel.Unspecified))
            {
                await base.CreateAsync(item);
                // Key1 is read only after the base create, so any id set during that call is
                // captured.
                audit.Key1 = item.Id;
                audit.SetNewData(item);
                await AuditHistoryRepository.CreateAsync(audit);
                // Complete is reached only after both writes succeed. An exception skips it and
                // leaves the scope uncompleted when disposed.
                scope.Complete();
            }
        }

        /// <summary>
        /// Performs the Create operation.
        /// </summary>
        public override void Create(T item)
        {
            var audit = AuditUtil.CreateAuditHistory<T>(AuditHistoryOperations.Insert);
            using (CoreTransactionScope scope = new CoreTransactionScope(TransactionScopeOption.Required, System.Data.IsolationLevel.Unspecified))
            {
                base.Create(item);
                audit.Key1 = item.Id;
                audit.SetNewData(item);
                AuditHistoryRepository.Create(audit);
                scope.Complete();
            }
        }

        /// <summary>
        /// Performs the Delete operation.
        /// </summary>
        public override bool Delete(int id)
        {
            // The entity is loaded before the scope opens so its current state can seed the audit
            // record. An unknown id returns false with no transaction and no audit row.
            T obj = GetById(id);
            if (obj == null)
            {
                return false;
            }
            var audit = AuditUtil.CreateAuditHistory<T>(AuditHistoryOperations.Delete, obj);
            bool deleted = false;
            using (CoreTransactionScope scope = new CoreTransactionScope(TransactionScopeOption.Required, System.Data.IsolationLevel.Unspecified))
            {
                // The audit row is written only when the base delete reports success. When it
                // reports false, the scope is still completed and false is returned with nothing
                // audited.
                if (base.Delete(id))
                {
                    deleted = true;
                    audit.Key1 = id;
                    AuditHistoryRepository.Create(audit);
                }
                scope.Complete();
                return deleted;
            }
        }

        /// <summary>
        /// Performs the DeleteAsync operation.
        /// </summary>
        public override async Task<bool> DeleteAsync(int id)
        {
            T obj = await GetByIdAsync(id);
            if (obj == null)
            {
                return false;
            }
            var audit = AuditUtil.CreateAuditHistory<T>(AuditHistoryOperations.Delete, obj);
            bool deleted = false;
            using (CoreTransactionScope scope = new CoreTransactionScope(TransactionScopeOption.Required, System.Data.IsolationLevel.Unspecified))
            {
                if (await base.DeleteAsync(id))
                {
                    deleted = true;
                    audit.Key1 = id;
                    await AuditHistoryRepository.CreateAsync(audit);
                }
                scope.Complete();
                return deleted;
            }
        }

        /// <summary>
        /// Performs the DeleteAll operation.
        /// </summary>
        public override void DeleteAll()
        {
            // Bulk delete always throws, so entities can be removed here only through Delete and
            // DeleteAsync, which write one audit row each.
            throw new NotSupportedException("DeleteAll is not supported in AuditCrudRepositoryBase");
        }

        /// <summary>
        /// Performs the DeleteAllAsync operation.
        /// </summary>
        public override Task DeleteAllAsync()
        {
            // The method is not async, so the exception is thrown directly to the caller instead
            // of being returned in a faulted task.
            throw new NotSupportedException("DeleteAll is not supported in AuditCrudRepositoryBase");
        }

        /// <summary>
        /// Performs the Update operation.
        /// </summary>
        public override void Update(T item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            // The stored version is read by the incoming id to get the before-state. If no row
            // matches, the update is skipped silently, with no exception and no audit.
            T oldItem = GetById(item.Id);
            if (oldItem == null)
            {
                return;
            }
            var audit = AuditUtil.CreateAuditHistory<T>(AuditHistoryOperations.Update, oldItem);
            audit.Key1 = item.Id;
            using (CoreTransactionScope scope = new CoreTransactionScope(TransactionScopeOption.Required, System.Data.IsolationLevel.Unspecified))
            {
                base.Update(item);
                // New data is taken from item as the caller passed it, after the base update has
                // run.
                audit.SetNewData(item);
                AuditHistoryRepository.Create(audit);
                scope.Complete();
            }
        }

        /// <summary>
        /// Performs the UpdateAsync operation.
        /// </summary>
        public override async Task UpdateAsync(T item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            T oldItem = await GetByIdAsync(item.Id);
            if (oldItem == null)
            {
                return;
            }
            var audit = AuditUtil.CreateAuditHistory<T>(AuditHistoryOperations.Update, oldItem);
            audit.Key1 = item.Id;
            using (CoreTransactionScope scope = new CoreTransactionScope(TransactionScopeOption.Required, System.Data.IsolationLevel.Unspecified))
            {
                await base.UpdateAsync(item);
                audit.SetNewData(item);
                await AuditHistoryRepository.CreateAsync(audit);
                scope.Complete();
            }
        }

        /// <summary>
        /// Performs the UpdateAsync operation.
        /// </summary>
        public override async Task<T> UpdateAsync(int id, Func<T, bool> updateAction)
        {
            // Declared outside the callback so the lambda can assign it. After the base call, a
            // non-null value means an audited change is pending.
            DbAuditHistory audit = null;
            using (CoreTransactionScope scope = new CoreTransactionScope(TransactionScopeOption.Required, System.Data.IsolationLevel.Unspecified))
            {
                T item = await base.UpdateAsync(id, currentItem =>
                {
                    // Built from currentItem before updateAction runs on it, so the record starts
                    // from the entity as the base supplied it.
                    audit = AuditUtil.CreateAuditHistory<T>(AuditHistoryOperations.Update, currentItem);
                    audit.Key1 = id;
                    bool usedByUpdateAction = updateAction.Invoke(currentItem);
                    // A false result from updateAction clears the record, so no history row is
                    // stored. The same flag is returned to the base update.
                    if (!usedByUpdateAction)
                    {
                        audit = null;
                    }
                    return usedByUpdateAction;
                });

                // The record also stays null if the base never invokes the callback.
                if (audit != null)
                {
                    // The new state comes from the item returned by the base update, inside the
                    // same scope as the change.
                    audit.SetNewData(item);
                    await AuditHistoryRepository.CreateAsync(audit);
                }
                scope.Complete();
                return item;
            }
        }
    }
}
