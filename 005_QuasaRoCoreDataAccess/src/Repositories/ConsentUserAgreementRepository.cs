/*
 * Reads and writes consent user agreements, each keyed by a consent user id and a consent
 * agreement id, and the MediaItemConsentUserAgreements rows that link them to media items. Most
 * write methods open a CoreTransactionScope and a context from CreateContext, change the data, and
 * write an audit history record through AuditHistoryRepository before calling scope.Complete.
 * Agreement rows go through the tracked ConsentUserAgreements set, so updates reload the entity
 * after saving and audit the stored values. Media item link rows are read and written with raw
 * SQL. Read methods build their lists before the context is disposed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Transactions;

namespace QuasaRo.Core.DataAccess.Repositories
{
	class ConsentUserAgreementRepository : IvRepositoryBase, IConsentUserAgreementRepository
	{
		/// <summary>
		/// Returns false instead of throwing when the agreement already exists. The audit is built
		/// first with no old data, and its new data is filled in only after the insert succeeds.
		/// </summary>
		public virtual async Task<bool> CreateAsync(DbConsentUserAgreement cua)
		{
			var audit = AuditUtil.CreateGenericAuditHistory(
					AuditHistoryOperations.CreateInClient,
					(DbConsentUserAgreement)null);

			using (var scope = new CoreTransactionScope())
			using (var context = CreateContext())
			{
				// The creation time is set here in UTC, so any value supplied by the caller is
				// overwritten.
				cua.DateCreated = DateTimeOffset.UtcNow;
				context.ConsentUserAgreements.Add(cua);

				try
				{
					await context.SaveChangesAsync();
				}
				catch (Exception e)
				{
					// Only errors carrying the constraint-violation number are examined; any other
					// exception is rethrown unchanged.
					var sqlError = e.FindSqlError(SqlServerErrorNumbers.ConstraintViolation);
					if (sqlError == null)
						throw;

					// Only a duplicate key on PK_ConsentUserAgreements counts as an existing
					// agreement. Other constraint violations, such as a foreign key failure, are
					// rethrown. The false return skips the audit and scope.Complete.
					if (sqlError.Message.Contains("PK_ConsentUserAgreements") && sqlError.Message.Contains("Cannot insert duplicate key"))
					{
						return false;
					}

					throw;
				}

				// Finally write audit trail
				audit.Key1 = cua.ConsentUserId;
				audit.Key2 = cua.ConsentAgreementId;

				// Reload DB state to get possible default values used in model
				await context.Entry(cua).ReloadAsync();

				// The audit's new data is taken after the reload, so it holds the stored row,
				// including any database defaults, rather than only what the caller set.
				audit.SetNewData(cua);
				await AuditHistoryRepository.CreateAsync(audit);

				scope.Complete();
				return true;
			}
		}

		/// <summary>
		/// Throws QuasaRoCoreException when no agreement matches the key pair. When the date is
		/// unchanged it returns without saving, auditing or completing the scope.
		/// </summary>
		public virtual async Task UpdateValidToDateAsync(int consentUserId, int consentAgreementId, DateTimeOffset? validToDate)
		{
			using (var scope = new CoreTransactionScope()) using (var context = CreateContext())
			{
				var dbCua = await context.ConsentUserAgreements.FindAsync(consentUserId, consentAgreementId);
				if (dbCua == null)
					throw new QuasaRoCoreException($"Cannot find ConsentUserAgreement for consent user {consentUserId} and consent agreement {consentAgreementId}");

				// The audit is created before any property is changed, so its old data is the row
				// as loaded.
				var audit = AuditUtil.CreateGenericAuditHistory(
					AuditHistoryOperations.UpdateSucceededInClient,
					dbCua);
				audit.Key1 = dbCua.ConsentUserId;
				audit.Key2 = dbCua.ConsentAgreementId;

				bool saveChanges = false;
				// Dates are compared in whole Unix seconds. For example, 12:00:00.2 and 12:00:00.9
				// count as equal and cause no write. Two nulls are also equal, but null and any
				// date differ.
				if (dbCua.ValidToDate?.ToUnixTimeSeconds() != validToDate?.ToUnixTimeSeconds())
				{
					dbCua.ValidToDate = validToDate;
					audit.Description = "Changed valid to date";
					saveChanges = true;
				}

				if (!saveChanges)
					return;

				// Save changes
				await context.SaveChangesAsync();

				// Reload entity after saving
				await context.Entry(dbCua).ReloadAsync();

				audit.SetNewData(dbCua);
				await AuditHistoryRepository.CreateAsync(audit);

				// Wrap up - call complete to save transaction
				scope.Complete();
			}
		}
		/// <summary>
		/// Uses the same find, compare, save, reload and audit sequence as UpdateValidToDateAsync,
		/// applied to Status. It throws when the row is missing and does nothing when the status is
		/// already equal.
		/// </summary>
		public virtual async Task UpdateStateAsync(int consentUserId, int consentAgreementId, ConsentStatus status)
		{
			using (var scope = new CoreTransactionScope()) using (var context = CreateContext())
			{
				var dbCua = await context.ConsentUserAgreements.FindAsync(consentUserId, consentAgreementId);
				if (dbCua == null)
					throw new QuasaRoCoreException($"Cannot find ConsentUserAgreement for consent user {consentUserId} and consent agreement {consentAgreementId}");

				var audit = AuditUtil.CreateGenericAuditHistory(
					AuditHistoryOperations.UpdateSucceededInClient,
					dbCua);
				audit.Key1 = dbCua.ConsentUserId;
				audit.Key2 = dbCua.ConsentAgreementId;

				bool saveChanges = false;
				if (dbCua.Status != status)
				{
					dbCua.Status = status;
					// Each of the three listed statuses gets its own description. Any other value
					// leaves the description as CreateGenericAuditHistory set it.
					switch (dbCua.Status)
					{
						case ConsentStatus.Agreed:
							audit.Description = "Agreed to consent";
							break;
						case ConsentStatus.Disagreed:
							audit.Description = "Disagreed to consent";
							break;
						case ConsentStatus.NotSet:
							audit.Description = "Reset consent state";
							break;
					}
					saveChanges = true;
				}

				if (!saveChanges)
					return;

				// Save changes
				await context.SaveChangesAsync();

				// Reload entity after saving
				await context.Entry(dbCua).ReloadAsync();

				audit.SetNewData(dbCua);
				await AuditHistoryRepository.CreateAsync(audit);

				// Wrap up - call complete to save transaction
				scope.Complete();
			}
		}

		/// <summary>
		/// Eager-loads each agreement's ConsentAgreement and its Files, so callers can use them
		/// after the context is disposed.
		/// </summary>
		public virtual async Task<IList<DbConsentUserAgreement>> GetByUserAsync(int consentUserId)
		{
			using (var context = CreateContext())
			{
				return await context.ConsentUserAgreements
					.Include(t => t.ConsentAgreement)
					.Include(t => t.ConsentAgreement.Files)
					.Where(c =>
						c.ConsentUserId == consentUserId)
					.ToListAsync();
			}
		}
		/// <summary>
		/// Add-only mode inserts the missing ids and keeps existing links that are not in the list.
		/// </summary>
		public virtual async Task<bool> AddMediaItemConsentUserAgreementsForConsentUserAsync(int mediaItemId, int consentUserId, int[] consentAgreementIds)
		{
			return await ModifyMediaItemConsentUserAgreementsForConsentUserAsync(mediaItemId, consentUserId, consentAgreementIds, true, false);
		}

		/// <summary>
		/// Replace mode makes the stored set of agreement ids for this media item and user match
		/// the given ids exactly.
		/// </summary>
		public virtual async Task<bool> SetMediaItemConsentUserAgreementsForConsentUserAsync(int mediaItemId, int consentUserId, int[] consentAgreementIds)
		{
			return await ModifyMediaItemConsentUserAgreementsForConsentUserAsync(mediaItemId, consentUserId, consentAgreementIds, true, true);
		}

		/// <summary>
		/// Modifies media item consent user agreements based on given parameters.
		/// </summary>
		/// <param name="mediaItemId">Target media item id</param>
		/// <param name="consentUserId">Target consent user id</param>
		/// <param name="consentAgreementIds">Target consent agreement ids</param>
		/// <param name="addItems">Whether to add new given items</param>
		/// <param name="removeItems">Whether to remove existing items that are not given in consentAgreementIds</param>
		/// <returns>True if any items were added or removed</returns>
		private async Task<bool> ModifyMediaItemConsentUserAgreementsForConsentUserAsync(int mediaItemId, int consentUserId, IEnumerable<int> consentAgreementIds, bool addItems, bool removeItems)
		{
			// The SELECT, the deletes and the inserts share this one context and scope. The scope
			// is completed only after every delete and insert has run.
			using (var context = CreateContext())
			using (var scope = new CoreTransactionScope())
			{
				bool anyChanges = false;

				// First query existing items
				var existingItems = await context.Database.SqlQuery<int>(
					"SELECT consentAgreementId from MediaItemConsentUserAgreements WHERE mediaItemId=@p0 AND consentUserId=@p1",
					mediaItemId, consentUserId).ToListAsync();

				// Example: existing ids {1,2,3} and input {2,4}. The loop leaves existingItems as
				// {1,3} and itemsToAdd as {4}. Replace mode deletes 1 and 3 and inserts 4, while
				// add-only mode just inserts 4.
				List<int> itemsToAdd = new List<int>();

				// First check which items to add and which ones to remove
				foreach (int consentAgreementId in consentAgreementIds)
				{
					// Removing the matched id leaves existingItems holding only the stored ids
					// that were not requested, which the deletion step relies on. List.Remove
					// drops just one occurrence.
					if (existingItems.Contains(consentAgreementId))
					{
						// Item exists in db as well => no need to do anything with it
						existingItems.Remove(consentAgreementId);
					}
					else
					{
						// Item is new and needs to be added
						itemsToAdd.Add(consentAgreementId);
					}
				}

				// Deletions run before insertions, and each deletion sets anyChanges.
				if (removeItems)
				{
					// Delete existing items that were not in sent items list
					foreach (int existingItem in existingItems)
					{
						await DeleteMediaItemConsentUserAgreementWithAuditAsync(context, mediaItemId, consentUserId, existingItem);
						anyChanges = true;
					}
				}

				// Add new items
				if (addItems && itemsToAdd.Count > 0)
				{
					foreach (int consentAgreementId in itemsToAdd)
					{
						// Default way to add new created items to somehow prohibit tracking of MediaItems.ConsentAgreements (join table)
						// http://stackoverflow.com/questions/10628575/many-to-many-insert-when-using-the-entity-framework
						var newItem = new MediaItemConsentUserAgreements
						{
							MediaItemId = mediaItemId,
							ConsentUserId = consentUserId,
							ConsentAgreementId = consentAgreementId
						};

						// For audit purposes
						var audit = AuditUtil.CreateGenericAuditHistory(
							AuditHistoryOperations.CreateInClient,
							(MediaItemConsentUserAgreements)null,
							newItem);
						// Only the media item id goes into Key1 for link audits; the user and
						// agreement ids travel in the audit data.
						audit.Key1 = mediaItemId;

						// The audit record is written before the INSERT is executed.
						await AuditHistoryRepository.CreateAsync(audit);

						await context.Database
						.ExecuteSqlCommandAsync(
							"INSERT INTO MediaItemConsentUserAgreements (MediaItemId, ConsentUserId,ConsentAgreementId) VALUES(@p0,@p1,@p2)",
							newItem.MediaItemId, newItem.ConsentUserId, newItem.ConsentAgreementId);

						anyChanges = true;
					}
				}

				// The scope is completed even when nothing changed, and the result then is false.
				scope.Complete();

				return anyChanges;
			}
		}

		/// <summary>
		/// Delete MediaItemConsentUserAgreement and write audit log.
		/// </summary>
		/// <param name="context">Database context</param>
		/// <param name="mediaItemId">Related media item id.</param>
		/// <param name="consentUserId">Consent user id</param>
		/// <param name="consentAgreementId">Consent agreement id</param>
		private async Task DeleteMediaItemConsentUserAgreementWithAuditAsync(DbContext context, int mediaItemId, int consentUserId, int consentAgreementId)
		{
			// This object is never attached to the context. It only supplies the audit's old data
			// and the DELETE parameters, and the affected row count is not checked.
			var item = new MediaItemConsentUserAgreements
			{
				MediaItemId = mediaItemId,
				ConsentUserId = consentUserId,
				ConsentAgreementId = consentAgreementId
			};

			// For audit purposes
			var audit = AuditUtil.CreateGenericAuditHistory(
				AuditHistoryOperations.DeleteInClient,
				item,
				(MediaItemConsentUserAgreements)null);
			audit.Key1 = mediaItemId;
			await AuditHistoryRepository.CreateAsync(audit);

			await context.Database
				.ExecuteSqlCommandAsync(
					"DELETE FROM MediaItemConsentUserAgreements WHERE MediaItemId=@p0 AND ConsentUserId=@p1 AND ConsentAgreementId=@p2",
					item.MediaItemId, item.ConsentUserId, item.ConsentAgreementId);
		}

		/// <summary>
		/// Synchronously loads every agreement with its ConsentAgreement and ConsentUser.
		/// </summary>
		public virtual IList<DbConsentUserAgreement> GetAll()
		{
			using (var context = CreateContext())
			{
				return context.ConsentUserAgreements
					.Include(c => c.ConsentAgreement)
					.Include(c => c.ConsentUser)
					.ToList();
			}
		}

		/// <summary>
		/// Loads the media item with its agreements, their ConsentAgreement and their ConsentUser.
		/// Returns an empty list when no media item has this id.
		/// </summary>
		public virtual async Task<IList<DbConsentUserAgreement>> GetByMediaItemAsync(int mediaItemId)
		{
			using (var context = CreateContext())
			{
				var mediaItem = await context.MediaItems
					.Where(m => m.MediaItemId == mediaItemId)
					.Include(m => m.ConsentUserAgreements)
					.Include("ConsentUserAgreements.ConsentAgreement")
					.Include("ConsentUserAgreements.ConsentUser")
					.FirstOrDefaultAsync();

				var consentUserAgreements = mediaItem?.ConsentUserAgreements.ToList();
				return consentUserAgreements ?? new List<DbConsentUserAgreement>();
			}
		}

		/// <summary>
		/// Async counterpart of GetByConsentUser, with the same filter and includes.
		/// </summary>
		public virtual async Task<IList<DbConsentUserAgreement>> GetByConsentUserAsync(int consentUserId)
		{
			using (var ctx = CreateContext())
			{
				return await ctx.ConsentUserAgreements
					.Where(c =>
						c.ConsentUserId == consentUserId)
					.Include(c => c.ConsentAgreement)
					.Include(c => c.ConsentUser)
					.ToListAsync();
			}
		}
		public virtual IList<DbConsentUserAgreement> GetByConsentUser(int consentUserId)
		{
			using (var ctx = CreateContext())
			{
				return ctx.ConsentUserAgreements
					.Where(c =>
						c.ConsentUserId == consentUserId)
					.Include(c => c.ConsentAgreement)
					.Include(c => c.ConsentUser)
					.ToList();
			}
		}
		/// <summary>
		/// Deletes, with an audit record each, every media item link for the user and agreement
		/// pair, then the agreement row itself. The returned ids are the media items whose links
		/// were removed, even when no agreement row exists.
		/// </summary>
		public virtual async Task<IList<int>> RemoveMediaItemConsentUserAgreementsForConsentUserAgreementAsync(int consentUserId, int consentAgreementId)
		{
			using (var scope = new CoreTransactionScope())
			using (var ctx = CreateContext())
			{
				var mediaItemConsentUserAgreements = await ctx.Database.SqlQuery<MediaItemConsentUserAgreements>(
					"SELECT * from MediaItemConsentUserAgreements where ConsentUserId=@consentUserId AND ConsentAgreementId=@consentAgreementId",
					new SqlParameter("@consentUserId", consentUserId), new SqlParameter("@consentAgreementId", consentAgreementId)).ToListAsync();

				var mediaItemIds = mediaItemConsentUserAgreements.Select(l => l.MediaItemId).ToList();
				foreach (var mediaItemId in mediaItemIds)
				{
					await DeleteMediaItemConsentUserAgreementWithAuditAsync(ctx, mediaItemId, consentUserId, consentAgreementId);
				}

				// The agreement is audited before it is removed. A missing row is skipped
				// silently, and the scope is still completed.
				var dbCua = await ctx.ConsentUserAgreements.FindAsync(consentUserId, consentAgreementId);
				if (dbCua != null)
				{
					var audit = AuditUtil.CreateGenericAuditHistory(
						AuditHistoryOperations.DeleteInClient,
						dbCua);
					audit.Key1 = consentUserId;
					audit.Key2 = consentAgreementId;

					await AuditHistoryRepository.CreateAsync(audit);

					ctx.ConsentUserAgreements.Remove(dbCua);
					await ctx.SaveChangesAsync();
				}

				scope.Complete();
				return mediaItemIds;
			}
		}

		/// <summary>
		/// Maps result columns by name onto MediaItemConsentUserAgreements.
		/// </summary>
		public virtual IList<MediaItemConsentUserAgreements> GetMediaItemConsentUserAgreementsByConsentUser(int consentUserId)
		{
			using (var ctx = CreateContext())
			{
				return ctx.Database.SqlQuery<MediaItemConsentUserAgreements>(
					"SELECT * from MediaItemConsentUserAgreements where ConsentUserId=@consentUserId", new SqlParameter("@consentUserId", consentUserId)).ToList();
			}
		}
		/// <summary>
		/// Runs a single DELETE for all of the user's agreements, with no audit record and no
		/// CoreTransactionScope.
		/// </summary>
		public virtual void DeleteAllByConsentUser(int consentUserId)
		{
			using (var ctx = CreateContext())
			{
				ctx.Database
					.ExecuteSqlCommand(
						"DELETE FROM ConsentUserAgreements WHERE ConsentUserId=@consentUserId", new SqlParameter("@consentUserId", consentUserId));
			}
		}
	}

	/// <summary>
	/// Plain row shape for the MediaItemConsentUserAgreements table. It is used to map SqlQuery
	/// results and as the audit data for link inserts and deletes.
	/// </summary>
	public class MediaItemConsentUserAgreements
	{
		public int MediaItemId { get; set; }
		public int ConsentUserId { get; set; }
		public int ConsentAgreementId { get; set; }
	}
}
