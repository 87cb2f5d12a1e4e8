/*
 * Stores consent agreement files through the base CRUD repository and writes an audit-history
 * record for each create, update and delete. Every write runs inside a CoreTransactionScope, and
 * Complete is called only after both the file change and its audit record succeed, so an exception
 * in either leaves the scope uncompleted. Each audit carries the agreement id in Key1 and the file
 * id in Key2. Update and delete first read the stored row for the audit's old data, and they
 * return early with no audit when the id is unknown. Deleting all files is refused.
 */
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Transactions;
using System;
using System.Transactions;
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Repository for agreement files
    /// </summary>
    internal class ConsentAgreementFileRepository : CrudRepositoryBase<DbConsentAgreementFile, int>,
                                                    IConsentAgreementFileRepository
    {

        /// <summary>
        /// Create new entity
        /// </summary>
        /// <param name="item">Item to save</param>
        public override void Create(DbConsentAgreementFile item)
        {
            // The audit is started before the scope, but Key2 is read from item.Id only after
            // base.Create, so it holds the id the create left on the item.
            var audit = AuditUtil.CreateAuditHistory<DbConsentAgreement>(Common.Data.AuditHistoryOperations.Consent_AddCustomFile);
            audit.Key1 = item.ConsentAgreementId;
            using (var tScope = new CoreTransactionScope())
            {
                base.Create(item);
                audit.SetNewData(item);
                audit.Key2 = item.Id;
                audit.Description = "Created new agreement file";
                AuditHistoryRepository.Create(audit);

                // Complete is the last step; reaching it means both the file row and the audit
                // were written.
                tScope.Complete();
            }
        }

        /// <summary>
        /// Create new entity
        /// </summary>
        /// <param name="item">Item to save</param>
        public override async Task CreateAsync(DbConsentAgreementFile item)
        {
            var audit = AuditUtil.CreateAuditHistory<DbConsentAgreement>(Common.Data.AuditHistoryOperations.Consent_AddCustomFile);
            audit.Key1 = item.ConsentAgreementId;
            using (var tScope = new CoreTransactionScope())
            {
                // Same order as Create: the id for Key2 is taken after the awaited create.
                await base.CreateAsync(item);
                audit.SetNewData(item);
                audit.Key2 = item.Id;
                audit.Description = "Created new agreement file";
                await AuditHistoryRepository.CreateAsync(audit);

                tScope.Complete();
            }
        }

        /// <summary>
        /// Delete entity
        /// </summary>
        /// <param name="id">Id</param>
        /// <returns></returns>
        public override bool Delete(int id)
        {
            // The stored row is read before the scope so its data can serve as the audit's old
            // data. An unknown id returns false with no delete and no audit.
            var original = GetById(id);
            if (original == null)
            {
                return false;
            }

            var audit = AuditUtil.CreateAuditHistory<DbConsentAgreement>(Common.Data.AuditHistoryOperations.Consent_AddCustomFile);
            audit.Key1 = original.ConsentAgreementId;
            using (var tScope = new CoreTransactionScope())
            {
                var success = base.Delete(id);
                audit.SetOldData(original);
                audit.Key2 = original.Id;
                audit.Description = "Removed agreement file";
                // The audit is written whatever base.Delete returned, and that result is returned
                // after Complete.
                AuditHistoryRepository.Create(audit);

                tScope.Complete();
                return success;
            }
        }

        /// <summary>
        /// Delete entity
        /// </summary>
        /// <param name="id">Id</param>
        /// <returns></returns>
        public override async Task<bool> DeleteAsync(int id)
        {
            // Async twin of Delete, with the same early false return for an unknown id.
            var original = await GetByIdAsync(id);
            if (original == null)
            {
                return false;
            }

            var audit = AuditUtil.CreateAuditHistory<DbConsentAgreement>(Common.Data.AuditHistoryOperations.Consent_AddCustomFile);
            audit.Key1 = original.ConsentAgreementId;
            using (var tScope = new CoreTransactionScope())
            {
                var success = await base.DeleteAsync(id);
                audit.SetOldData(original);
                audit.Key2 = original.Id;
                audit.Description = "Removed agreement file";
                await AuditHistoryRepository.CreateAsync(audit);

                tScope.Complete();
                return success;
            }
        }

        /// <summary>
        /// Update entity
        /// </summary>
        /// <param name="item">Item to save</param>
        public override void Update(DbConsentAgreementFile item)
        {
            // The stored row supplies the old data; an unknown id returns silently, so nothing is
            // updated or audited.
            var original = GetById(item.Id);
            if (original == null)
            {
                return;
            }

            var audit = AuditUtil.CreateAuditHistory<DbConsentAgreement>(Common.Data.AuditHistoryOperations.Consent_AddCustomFile);
            audit.Key1 = original.ConsentAgreementId;
            using (var tScope = new CoreTransactionScope())
            {
                base.Update(item);
                audit.SetOldData(original);
                // Old data comes from the row read before the update, and new data comes from the
                // argument.
                audit.SetNewData(item);
                audit.Key2 = original.Id;
                audit.Description = "Updated agreement file";
                AuditHistoryRepository.Create(audit);

                tScope.Complete();
            }
        }

        /// <summary>
        /// Update entity
        /// </summary>
        /// <param name="item">Item to save</param>
        public override async Task UpdateAsync(DbConsentAgreementFile item)
        {
            // Async twin of Update, with the same silent return for an unknown id.
            var original = await GetByIdAsync(item.Id);
            if (original == null)
            {
                return;
            }

            var audit = AuditUtil.CreateAuditHistory<DbConsentAgreement>(Common.Data.AuditHistoryOperations.Consent_AddCustomFile);
            audit.Key1 = original.ConsentAgreementId;
            using (var tScope = new CoreTransactionScope())
            {
                await base.UpdateAsync(item);
                audit.SetOldData(original);
                audit.SetNewData(item);
                audit.Key2 = original.Id;
                audit.Description = "Updated agreement file";
                await AuditHistoryRepository.CreateAsync(audit);

                tScope.Complete();
            }
        }

        /// <summary>
        /// Update item but only when updateAction makes updates to item
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="updateAction">Update action</param>
        /// <returns></returns>
        public override async Task<DbConsentAgreementFile> UpdateAsync(int id, Func<DbConsentAgreementFile, bool> updateAction)
        {
            // audit is assigned only inside the callback, so it stays null when the callback is
            // not run, and then no history is written.
            DbAuditHistory audit = null;
            using (var tScope = new CoreTransactionScope())
            {
                var update = await base.UpdateAsync(id, a =>
                {
                    audit = AuditUtil.CreateAuditHistory<DbConsentAgreement>(Common.Data.AuditHistoryOperations.Consent_AddCustomFile);
                    audit.Key1 = a.ConsentAgreementId;
                    audit.Key2 = a.Id;
                    // SetOldData is called on a before updateAction runs on the same object.
                    audit.SetOldData(a);
                    bool actionResult = updateAction(a);
                    if (!actionResult)
                    {
                        // A false result from updateAction discards the audit, so an update that
                        // reports no change leaves no history.
                        audit = null;
                    }

                    return actionResult;
                });

                if (audit != null)
                {
                    // New data is taken from the object the base update returned.
                    audit.SetNewData(update);
                    audit.Description = "Updated agreement file";
                    await AuditHistoryRepository.CreateAsync(audit);
                }

                tScope.Complete();

                return update;
            }
        }

        /// <summary>
        /// Delete all items
        /// </summary>
        public override void DeleteAll()
        {
            // Throws instead of calling the base, so bulk deletion never runs through this
            // repository; files are removed one at a time by Delete, which audits each.
            throw new NotSupportedException("Delete all is not supported");
        }

        /// <summary>
        /// Delete all items
        /// </summary>
        /// <returns></returns>
        public override Task DeleteAllAsync()
        {
            // Throws synchronously rather than returning a faulted Task, because the method is not
            // async.
            throw new NotSupportedException("Delete all is not supported");
        }
    }
}
