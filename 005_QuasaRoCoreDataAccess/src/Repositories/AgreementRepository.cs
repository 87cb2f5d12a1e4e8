/*
 * Stores and queries agreements through an Entity Framework context, together with their files and
 * the MediaItemAgreements link table that ties agreements to media items. Each public method opens
 * its own context with CreateContext and disposes it before returning, so entities come back
 * detached. Writes that also record audit history run inside a CoreTransactionScope, so the data
 * change and the AuditHistoryRepository row commit together only when scope.Complete is reached.
 * Link rows are changed with parameterized raw SQL, not tracked entities. Foreign-key conflicts
 * are translated: an unknown media item becomes ItemNotFoundException, while an unknown agreement
 * is skipped.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using System.Data;
using System.Transactions;
using QuasaRo.Core.Transactions;
using System.Threading.Tasks;
using QuasaRo.Common.Lib;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal class AgreementRepository : IvRepositoryBase, IAgreementRepository
    {
        /// <summary>
        /// Builds one IQueryable from the optional filters and runs it as a single query at ToList,
        /// before the context is disposed.
        /// </summary>
        public virtual IList<DbAgreement> Find(AgreementQuery agreementQuery)
        {
            using (var ctx = this.CreateContext())
            {
                var agreements = ctx.Agreements as IQueryable<DbAgreement>;

                // The end of the "soon" window is computed once here as a fixed value, while the
                // DateTime.UtcNow calls below sit inside the expression trees.
                var soonDate = DateTime.UtcNow.Add(AgreementStateExtensions.SoonSpan);
                // A null, empty or whitespace-only term means no text filter; otherwise the term
                // is matched as a substring of the identifier or the comment.
                if (!string.IsNullOrWhiteSpace(agreementQuery.SearchTerm))
                    agreements = agreements.Where(a => a.AgreementIdentifier.Contains(agreementQuery.SearchTerm) || a.Comment.Contains(agreementQuery.SearchTerm));
                // A MediaItemId of 0 means no media filter; otherwise only agreements linked to
                // that media item through its Agreements collection are kept.
                if (agreementQuery.MediaItemId != 0)
                    agreements = agreements.Where(a => ctx.MediaItems.Where(mi => mi.MediaItemId == agreementQuery.MediaItemId).SelectMany(ag => ag.Agreements).Select(ag => ag.Id).Contains(a.Id));

                // When ValidSet, WithoutValidToDate and Expired are all set, no date filter is
                // applied, since a null, future or past ValidToDate covers every row. For example,
                // ValidSet|Expired gets past this test and yields ValidToDate >= now OR
                // ValidToDate < now, which drops only agreements with no ValidToDate.
                if ((agreementQuery.ValidDateFilter & (ValidToDateFilter.ValidSet | ValidToDateFilter.WithoutValidToDate | ValidToDateFilter.Expired)) != (ValidToDateFilter.ValidSet | ValidToDateFilter.WithoutValidToDate | ValidToDateFilter.Expired))
                {
                    // Starts empty; each selected flag below ORs in one more predicate.
                    Expression<Func<DbAgreement, bool>> dateFilterExpression = null;
                    if ((agreementQuery.ValidDateFilter & ValidToDateFilter.WithoutValidToDate) > 0)
                        dateFilterExpression = a => a.ValidToDate == null;
                    // SoonSet only narrows ValidSet and adds nothing on its own. For example,
                    // ValidSet|SoonSet keeps ValidToDate in [now, soonDate), while ValidSet alone
                    // keeps every ValidToDate from now onward.
                    if ((agreementQuery.ValidDateFilter & (ValidToDateFilter.SoonSet | ValidToDateFilter.ValidSet)) == (ValidToDateFilter.SoonSet | ValidToDateFilter.ValidSet))
                        dateFilterExpression = Or(dateFilterExpression, a => a.ValidToDate >= DateTime.UtcNow && a.ValidToDate < soonDate);
                    else if ((agreementQuery.ValidDateFilter & ValidToDateFilter.ValidSet) > 0)
                        dateFilterExpression = Or(dateFilterExpression, a => a.ValidToDate >= DateTime.UtcNow);

                    if ((agreementQuery.ValidDateFilter & ValidToDateFilter.Expired) > 0)
                        dateFilterExpression = Or(dateFilterExpression, a => a.ValidToDate < DateTime.UtcNow);

                    // With no contributing flag, for example a filter of 0 or SoonSet alone, no
                    // date condition is added and every agreement passes this stage.
                    if (dateFilterExpression != null)
                        agreements = agreements.Where(dateFilterExpression);
                }

                // The ordering gives Skip/Take a stable page. A Take of 0 defaults to 100, so Skip
                // 200 with Take 0 returns rows 201 to 300 by identifier.
                return agreements.OrderBy(a => a.AgreementIdentifier).Skip(agreementQuery.Skip).Take(agreementQuery.Take == 0 ? 100 : agreementQuery.Take).ToList();
            }
        }

        /// <summary>
        /// Returns null when no agreement has the id.
        /// </summary>
        public virtual DbAgreement GetById(int agreementId)
        {
            using (var ctx = this.CreateContext())
            {
                // AgreementFiles are loaded eagerly because the context is disposed before the
                // caller can touch the navigation property.
                return ctx.Agreements.Where(a => a.Id == agreementId).Include(a=>a.AgreementFiles).FirstOrDefault();
            }
        }

        /// <summary>
        /// Inserts the agreement and any attached files in one SaveChanges, then writes a Create
        /// audit row, all in one transaction scope.
        /// </summary>
        public virtual void Create(DbAgreement agreement)
        {
            using (var scope = new CoreTransactionScope(TransactionScopeOption.Required, System.Data.IsolationLevel.Unspecified))
            {
                using (var _ = this.CreateContext())
                {
                    if (agreement.AgreementFiles != null && agreement.AgreementFiles.Any())
                        _.AgreementFiles.AddRange(agreement.AgreementFiles);
                    // Any DateCreated set by the caller is overwritten with the current UTC time.
                    agreement.DateCreated = DateTime.UtcNow;
                    _.Agreements.Add(agreement);
                    _.SaveChanges();

                    // The audit row is built after SaveChanges, so it records the agreement as it
                    // was saved.
                    var auditHistory = AuditUtil.CreateAuditHistory<DbAgreement>(AuditHistoryOperations.Create, null, agreement);
                    this.AuditHistoryRepository.Create(auditHistory);
                    // Completing only after the audit write means a failing audit rolls back the
                    // insert as well.
                    scope.Complete();
                }
            }
        }

        /// <summary>
        /// Copies five editable fields onto the stored agreement and appends any new files; every
        /// other stored field, DateCreated included, keeps its value.
        /// </summary>
        public virtual void Update(DbAgreement agreement)
        {
            using (var scope = new CoreTransactionScope(TransactionScopeOption.Required, System.Data.IsolationLevel.Unspecified))
            {
                // The audit entry is created first without data; old data is set before the
                // changes and new data after SaveChanges.
                var auditHistory = AuditUtil.CreateAuditHistory<DbAgreement>(AuditHistoryOperations.AgreementUpdate, null, null);
                using (var _ = this.CreateContext())
                {
                    // Find returns a tracked entity, so the assignments below are picked up by
                    // SaveChanges without an explicit update call.
                    var existingAgreement = _.Agreements.Find(agreement.Id);
                    if (existingAgreement == null)
                        throw new ArgumentException("There does not exist an agreement with that id", "agreement");
                    auditHistory.SetOldData(existingAgreement);
                    auditHistory.Key1 = existingAgreement.Id;
                    existingAgreement.AgreementIdentifier = agreement.AgreementIdentifier;
                    existingAgreement.Comment = agreement.Comment;
                    existingAgreement.DocumentLink = agreement.DocumentLink;
                    existingAgreement.LegalBasis = agreement.LegalBasis;
                    existingAgreement.ValidToDate = agreement.ValidToDate;
                    // Files passed in are only added; files already stored are neither compared
                    // nor removed here, which DeleteAgreementFile and DeleteFilesOnAgreement
                    // handle.
                    var agreementFiles = agreement.AgreementFiles;
                    if (agreementFiles != null)
                    {
                        _.AgreementFiles.AddRange(agreementFiles);
                    }
                    _.SaveChanges();

                    auditHistory.SetNewData(existingAgreement);
                    this.AuditHistoryRepository.Create(auditHistory);
                    scope.Complete();
                }
            }
        }

        /// <summary>
        /// Deletes an agreement without a transaction scope or audit row and returns the ids of the
        /// media items linked to it.
        /// </summary>
        public virtual int[] Delete(int id)
        {
            using (var _ = this.CreateContext())
            {
                var idParameter = new SqlParameter("@agreementId", System.Data.SqlDbType.Int) { Value = id };
                // The linked media item ids are read before the removal, so they reflect the links
                // as they stood beforehand.
                var mediaItemIdsSql = _.Database.SqlQuery<int>("SELECT MediaItemId from MediaItemAgreements WHERE AgreementId=@agreementId", idParameter).ToArray();
                var agreement = _.Agreements.Where(m => m.Id == id).FirstOrDefault();
                // An unknown id throws only after the link query has already run.
                if (agreement == null)
                    throw new ArgumentException("There does not exist an agreement with the supplied id", "id");

                _.Agreements.Remove(agreement);
                _.SaveChanges();
                return mediaItemIdsSql.ToArray();
            }
        }

        /// <summary>
        /// Makes the links of one media item match agreementIds exactly, auditing each row removed
        /// or added, in one transaction.
        /// </summary>
        public virtual void SetMediaItemAgreements(int mediaItemId, IList<int> agreementIds)
        {
            using (var scope = new CoreTransactionScope(TransactionScopeOption.Required, System.Data.IsolationLevel.Unspecified))
            {
                using (var ctx = CreateContext())
                {
                    var mediaItemIdParameter = new SqlParameter("@mediaItemId", SqlDbType.Int) { Value = mediaItemId };
                    var currentAgreementIds = ctx.Database.SqlQuery<int>("SELECT AgreementId FROM MediaItemAgreements WHERE MediaItemId = @mediaItemId", mediaItemIdParameter).ToList();
                    var agreementIdsToRemove = new List<int>(currentAgreementIds);
                    var agreementsToAdd = new List<int>(agreementIds);
                    // Ids present on both sides are dropped from both lists, so unchanged links
                    // are left alone and not audited. For example, current {1,2,3} and requested
                    // {2,4} give removals {1,3} and an addition {4}.
                    foreach (var agreementId in currentAgreementIds.Where(agreementId => { return agreementsToAdd.Contains(agreementId); }))
                    {
                        agreementsToAdd.Remove(agreementId);
                        agreementIdsToRemove.Remove(agreementId);
                    }

                    try
                    {
                        // All removals run before any addition, all on the same context and
                        // transaction.
                        foreach (var agreementIdToRemove in agreementIdsToRemove)
                        {
                            this.RemoveMediaItemAgreementWithAudit(ctx, mediaItemId, agreementIdToRemove);
                        }
                        foreach (var agreementIdToAdd in agreementsToAdd)
                        {
                            this.AddMediaItemAgreementWithAudit(ctx, mediaItemId, agreementIdToAdd);
                        }
                    }
                    catch (SqlException x)
                    {
                        // A constraint conflict naming the media item foreign key means the media
                        // item does not exist and is reported as ItemNotFoundException; any other
                        // SQL error is rethrown unchanged. In both cases the scope is left
                        // incomplete.
                        var fkEx = x.FindSqlError(SqlServerErrorNumbers.SqlStatementConflictedWithConstraint);
                        if (fkEx != null && fkEx.Message.Contains("FK_MediaItemAgreement_MediaItems"))
                            throw new QuasaRo.Core.Common.Exceptions.ItemNotFoundException("MediaItem with id " + mediaItemId + " does not exist.", x);
                        throw;
                    }
                    ctx.SaveChanges();
                    scope.Complete();
                }
            }
        }

        /// <summary>
        /// Deletes one link row and audits it with old data only, using the caller's context and
        /// transaction; the caller decides which pairs exist.
        /// </summary>
        private void RemoveMediaItemAgreementWithAudit(IVContext context, int mediaItemId, int agreementId)
        {
            var agreementIdParameter = new SqlParameter("@agreementId", SqlDbType.Int) { Value = agreementId };
            var mediaItemParameter = new SqlParameter("@mediaItemId", SqlDbType.Int) { Value = mediaItemId };
            context.Database.ExecuteSqlCommand("delete from MediaItemAgreements where MediaItemId = @mediaItemId and AgreementId=@agreementId", mediaItemParameter, agreementIdParameter);
            var auditHistory = AuditUtil.CreateGenericAuditHistory<DbMediaItemAgreement>(AuditHistoryOperations.MediaItemAgreementDelete, new DbMediaItemAgreement { AgreementId = agreementId, MediaItemId = mediaItemId }, null);
            auditHistory.Key1 = mediaItemId;
            auditHistory.Key2 = agreementId;
            this.AuditHistoryRepository.Create(auditHistory);
        }

        /// <summary>
        /// Inserts one link row and audits it with new data only, using the caller's context and
        /// transaction.
        /// </summary>
        private void AddMediaItemAgreementWithAudit(System.Data.Entity.DbContext context, int mediaItemId, int agreementId)
        {
            try
            {
                var agreementIdParameter = new SqlParameter("@agreementId", System.Data.SqlDbType.Int) { Value = agreementId };
                var mediaItemParameter = new SqlParameter("@mediaItemId", System.Data.SqlDbType.Int) { Value = mediaItemId };
                context.Database.ExecuteSqlCommand("insert into MediaItemAgreements (MediaItemId,AgreementId) values (@mediaItemId, @agreementId)", mediaItemParameter, agreementIdParameter);
                var auditHistory = AuditUtil.CreateGenericAuditHistory<DbMediaItemAgreement>(AuditHistoryOperations.MediaItemAgreementCreate, null, new DbMediaItemAgreement { AgreementId = agreementId, MediaItemId = mediaItemId });
                auditHistory.Key1 = mediaItemId;
                auditHistory.Key2 = agreementId;
                this.AuditHistoryRepository.Create(auditHistory);
            }
            catch (SqlException sqlEx)
            {
                var fkEx = sqlEx.FindSqlError(SqlServerErrorNumbers.SqlStatementConflictedWithConstraint);
                // A conflict on the agreement foreign key means the agreement id is unknown; that
                // pair is skipped silently, with no audit row.
                if (fkEx != null && fkEx.Message.Contains("FK_MediaItemAgreements_Agreements"))
                    return;
                throw;
            }
        }

        /// <summary>
        /// Async form of the insert; true means the row was inserted and audited.
        /// </summary>
        private async Task<bool> AddMediaItemAgreementWithAuditAsync(System.Data.Entity.DbContext context, int mediaItemId, int agreementId)
        {
            try
            {
                var agreementIdParameter = new SqlParameter("@agreementId", System.Data.SqlDbType.Int) { Value = agreementId };
                var mediaItemParameter = new SqlParameter("@mediaItemId", System.Data.SqlDbType.Int) { Value = mediaItemId };
                await context.Database.ExecuteSqlCommandAsync("insert into MediaItemAgreements (MediaItemId,AgreementId) values (@mediaItemId, @agreementId)", mediaItemParameter, agreementIdParameter);
                var auditHistory = AuditUtil.CreateGenericAuditHistory<DbMediaItemAgreement>(AuditHistoryOperations.MediaItemAgreementCreate, null, new DbMediaItemAgreement { AgreementId = agreementId, MediaItemId = mediaItemId });
                auditHistory.Key1 = mediaItemId;
                auditHistory.Key2 = agreementId;
                await this.AuditHistoryRepository.CreateAsync(auditHistory);
                return true;
            }
            catch (SqlException sqlEx)
            {
                // Same rule as the synchronous version: a missing agreement is skipped silently
                // (false: nothing was linked), and any other SQL error propagates.
                var fkEx = sqlEx.FindSqlError(SqlServerErrorNumbers.SqlStatementConflictedWithConstraint);
                if (fkEx != null && fkEx.Message.Contains("FK_MediaItemAgreements_Agreements"))
                    return false;
                throw;
            }
        }

        /// <summary>
        /// Async form of the delete; it runs unconditionally, so callers check that the link exists
        /// first.
        /// </summary>
        private async Task RemoveMediaItemAgreementWithAuditAsync(System.Data.Entity.DbContext context, int mediaItemId, int agreementId)
        {
            var agreementIdParameter = new SqlParameter("@agreementId", SqlDbType.Int) { Value = agreementId };
            var mediaItemParameter = new SqlParameter("@mediaItemId", SqlDbType.Int) { Value = mediaItemId };
            await context.Database.ExecuteSqlCommandAsync("DELETE FROM MediaItemAgreements WHERE MediaItemId=@mediaItemId AND AgreementId=@agreementId", mediaItemParameter, agreementIdParameter);
            var auditHistory = AuditUtil.CreateGenericAuditHistory<DbMediaItemAgreement>(AuditHistoryOperations.MediaItemAgreementDelete, new DbMediaItemAgreement { AgreementId = agreementId, MediaItemId = mediaItemId }, null);
            auditHistory.Key1 = mediaItemId;
            auditHistory.Key2 = agreementId;
            await this.AuditHistoryRepository.CreateAsync(auditHistory);
        }

        /// <summary>
        /// Links several media items to one agreement, awaiting each step in turn on a single
        /// context inside one transaction, and returns only the ids newly linked.
        /// </summary>
        public virtual async Task<IList<int>> AddMediaItemsToAgreementsAsync(int agreementId, IList<int> mediaItemIds)
        {
            using (var scope = new CoreTransactionScope(TransactionScopeOption.Required, System.Data.IsolationLevel.Unspecified))
            {
                using (var context = CreateContext())
                {
                    var updatedMediaItemIds = new List<int>();
                    foreach (var mediaItemId in mediaItemIds)
                    {
                        // Fresh parameters are built on each pass because each carries the current
                        // media item id.
                        var agreementIdParameter = new SqlParameter("@agreementId", SqlDbType.Int) { Value = agreementId };
                        var mediaItemIdParameter = new SqlParameter("@mediaItemId", SqlDbType.Int) { Value = mediaItemId };
                        // The existence check makes repeated adds harmless. Only media items that
                        // were not already linked get an insert and an audit row, and only the ids
                        // that were linked are returned (none for an agreement that does not exist).
                        var exists = await context.Database.SqlQuery<int>("SELECT COUNT(1) FROM MediaItemAgreements WHERE MediaItemId=@mediaItemId AND AgreementId=@agreementId", mediaItemIdParameter, agreementIdParameter).SingleAsync();
                        // The && short-circuits, so the insert is attempted only when the count is
                        // 0.
                        if (exists <= 0 && await AddMediaItemAgreementWithAuditAsync(context, mediaItemId, agreementId))
                        {
                            updatedMediaItemIds.Add(mediaItemId);
                        }
                    }

                    await context.SaveChangesAsync();
                    // Reached only if no exception escaped, so a failure for any media item rolls
                    // back the links already added in this call.
                    scope.Complete();
                    return updatedMediaItemIds;
                }
            }
        }

        /// <summary>
        /// Unlinks several media items from one agreement in one transaction and returns only the
        /// ids that were actually linked; ids with no link are skipped without error.
        /// </summary>
        public virtual async Task<IList<int>> RemoveMediaItemsFromAgreementsAsync(int agreementId, IList<int> mediaItemIds)
        {
            using (var scope = new CoreTransactionScope(TransactionScopeOption.Required, System.Data.IsolationLevel.Unspecified))
            {
                using (var context = CreateContext())
                {
                    var updatedMediaItemIds = new List<int>();
                    foreach (var mediaItemId in mediaItemIds)
                    {
                        var agreementIdParameter = new SqlParameter("@agreementId", SqlDbType.Int) { Value = agreementId };
                        var mediaItemIdParameter = new SqlParameter("@mediaItemId", SqlDbType.Int) { Value = mediaItemId };
                        var exists = await context.Database.SqlQuery<int>("SELECT COUNT(1) FROM MediaItemAgreements WHERE MediaItemId=@mediaItemId AND AgreementId=@agreementId", mediaItemIdParameter, agreementIdParameter).SingleAsync();
                        // Only existing links are deleted and audited, so the result lists exactly
                        // the rows removed.
                        if (exists != 0)
                        {
                            await RemoveMediaItemAgreementWithAuditAsync(context, mediaItemId, agreementId);
                            updatedMediaItemIds.Add(mediaItemId);
                        }
                    }

                    await context.SaveChangesAsync();
                    scope.Complete();
                    return updatedMediaItemIds;
                }
            }
        }

        /// <summary>
        /// Looks the file up by its own id; a missing file throws ArgumentException. No audit row
        /// or transaction scope is involved.
        /// </summary>
        public virtual void DeleteAgreementFile(Guid agreementFileId, int agreementId)
        {
            using (var _ = this.CreateContext())
            {
                var agreementFile = _.AgreementFiles.Where(m => m.Id == agreementFileId).FirstOrDefault();
                if (agreementFile == null)
                    throw new ArgumentException("There does not exist a agreement file with that id", "agreementFileId");
                _.AgreementFiles.Remove(agreementFile);
                _.SaveChanges();
            }
        }

        /// <summary>
        /// Removes every file of the agreement in one SaveChanges; if there are none, nothing is
        /// deleted and no error is raised.
        /// </summary>
        public virtual void DeleteFilesOnAgreement(int agreementId)
        {
            using (var _ = CreateContext())
            {
                var filesToRemove = _.AgreementFiles.Where(m => m.AgreementId == agreementId);
                _.AgreementFiles.RemoveRange(filesToRemove);
                _.SaveChanges();
            }
        }

        /// <summary>
        /// Returns null when no file has the id; the entity comes back detached because the context
        /// is disposed on return.
        /// </summary>
        public virtual QuasaRo.Core.Common.DbEntities.DbAgreementFile GetAgreementFile(Guid agreementFileId)
        {
            using (var ctx = this.CreateContext())
            {
                return ctx.AgreementFiles.Where(af => af.Id == agreementFileId).FirstOrDefault();
            }
        }
    }
}
