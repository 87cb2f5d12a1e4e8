/*
 * Back-fills missing "Create" audit records for agreements and for media item/agreement links, so
 * that each existing row has a creation entry in AuditHistory. For each of the two tables it loads
 * every row and the keys that already have a Create audit. It then hands one new audit record for
 * each unaudited row to a DbAuditHistoryInsertBatch. The batch buffers these records and writes
 * them with SqlBulkCopy in chunks of up to 10000, logging each write through an event. Leaving
 * each using block flushes the remainder. A request operation context is set up before any audit
 * is created, and the OWIN context is cleared at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess.Mapping;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Lib;
using QuasaRo.Core.Lib.Web;

namespace QuasaRo.Core.DataAccess.DataPatches
{
	internal class FixAuditHistoryOnMissingAgreementDataPatch : IDataPatch
	{
		public int Version
		{
			get { return 84; }
		}

		public void Apply(IDataPatchLogger logger)
		{
			using (var ctx = IVContext.CreateContext())
			{
				// This context is only read from, and writes go through the batch's own contexts,
				// so automatic change detection is turned off to avoid scanning every loaded
				// agreement on later queries.
				ctx.Configuration.AutoDetectChangesEnabled = false;
				try
				{
					// Audit records are created under a request operation context that carries
					// this description and the client IP. It is set on a standalone OWIN context
					// and also as an ambient Context for the whole run.
					OwinContextObject.OwinContext = new SimpleOwinContext();
					var ctxData = new RequestOperationContext();
					ctxData.Description = "Audit record imported from database";
					ctxData.ClientIp = HttpContextUtil.GetRequestClientIp();
					OwinContextObject.Set(ctxData);
					using (new Context<RequestOperationContext>(ctxData))
					{
						var allAgreements = ctx.Agreements.ToList();

						// The Key1 values of existing agreement Create audits serve as a set.
						// Distinct is required because ToDictionary throws on duplicate keys.
						var existingAgreementCreateAuditItems = ctx.AuditHistory.Where(a => a.Table == "DbAgreement" && a.Operation == AuditHistoryOperations.Create).Select(a => a.Key1).Distinct().ToDictionary(a => a, a => a);
						logger.Log($"Checking Agreements audit. Found {allAgreements.Count} agreements and {existingAgreementCreateAuditItems.Count} existing create audits for {nameof(DbAgreement)}");
						using (var auditInsertBatch = new DbAuditHistoryInsertBatch())
						{
							int pos = 0;
							// pos is captured by the lambda, so each log line shows how far the
							// loop had got. If every agreement is unaudited, the first write logs
							// 10000/N and the final write, from Dispose, logs N/N.
							auditInsertBatch.BulkInsertPerformed += (_, args) => logger.Log($"{pos}/{allAgreements.Count}: Bulk inserted {args.NoOfPosts} items");
							// we want to scan all agreements 
							foreach (var dbAgreement in allAgreements)  //batch in order to not run out of memory
							{
								pos++;
								if (!existingAgreementCreateAuditItems.ContainsKey(dbAgreement.Id))
								{
									var itemAudit = AuditUtil.CreateAuditHistory(AuditHistoryOperations.Create, null, dbAgreement);
									// The back-filled record carries the agreement's own creation
									// time in UTC rather than the time the patch ran.
									itemAudit.Date = dbAgreement.DateCreated.ToUniversalTime();
									auditInsertBatch.Insert(itemAudit);
								}
							}
						}


						var allMediaItemAgreements = ctx.Database.SqlQuery<DbMediaItemAgreement>("SELECT MediaItemId, AgreementId from MediaItemAgreements").ToList(); ;
						var existingMediaItemAgreements = ctx.AuditHistory.Where(a => a.Table == nameof(DbMediaItemAgreement) && a.Operation == AuditHistoryOperations.Create).Select(a => new { Key1 = a.Key1, Key2 = a.Key2 }).ToList();
						// Builds a map from MediaItemId to the set of AgreementIds that already
						// have a Create audit.
						var existingMediaItemAuditItems = existingMediaItemAgreements.GroupBy(a => a.Key1).ToDictionary(g => g.Key, g => g.Select(a => a.Key2).Distinct().ToDictionary(k => k, k => k));
						logger.Log($"Checking Media item Agreements audit. Found {allMediaItemAgreements.Count} media item agreements and {existingMediaItemAgreements.Count} existing Create audits for {nameof(DbMediaItemAgreement)}.");
						using (var auditInsertBatch = new DbAuditHistoryInsertBatch())
						{
							int pos = 0;
							auditInsertBatch.BulkInsertPerformed += (_, args) => logger.Log($"{pos}/{allMediaItemAgreements.Count}: Bulk inserted {args.NoOfPosts} items");
							// we want to scan all media item Agreements 
							foreach (var oAgreement in allMediaItemAgreements) // batch in order to not run out of memory
							{
								pos++;
								// A link needs an audit when its media item has no audits at all
								// or lacks this agreement. With audits for (7,1) and (7,2), rows
								// (7,3) and (8,1) each get one, while (7,1) does not.
								if (!existingMediaItemAuditItems.TryGetValue(oAgreement.MediaItemId, out var mediaItemAgreements) || !mediaItemAgreements.ContainsKey(oAgreement.AgreementId))
								{
									var itemAudit = AuditUtil.CreateGenericAuditHistory(AuditHistoryOperations.Create, null, oAgreement);
									// Setting the composite key lets the lookup above match this
									// record on a later run.
									itemAudit.Key1 = oAgreement.MediaItemId;
									itemAudit.Key2 = oAgreement.AgreementId;
									// the audit object normally does not have a date, so the date is filled in on save
									// when bulk inserting we have to supply the date ourselves
									itemAudit.Date = DateTimeOffset.UtcNow;
									auditInsertBatch.Insert(itemAudit);
								}
							}
						}
					}
				}
				finally
				{
					// This runs in finally so the standalone OWIN context does not stay set after
					// the patch, even if it throws.
					OwinContextObject.OwinContext = null;
				}
			}
		}
	}

	internal class BulkInsertPerformedEventArgs : EventArgs
	{
		public int NoOfPosts { get; set; }
	}

	/// <summary>
	/// Buffers audit rows and writes them in chunks through SqlBulkCopy. Dispose flushes whatever
	/// is left, so the last partial chunk is only written once the batch is disposed.
	/// </summary>
	internal class DbAuditHistoryInsertBatch : IDisposable
	{
		public event EventHandler<BulkInsertPerformedEventArgs> BulkInsertPerformed;

		private readonly IList<DbAuditHistory> _items = new List<DbAuditHistory>();
		private readonly IVContext _ctx;
		const int BatchSize = 10000;

		public DbAuditHistoryInsertBatch()
		{
			// This context is used only for its connection string; SqlBulkCopy opens its own
			// connection from it.
			_ctx = IVContext.CreateContext();
		}

		public void Insert(DbAuditHistory item)
		{
			_items.Add(item);
			// Writes as soon as the buffer reaches 10000 rows, so no more than that many are held
			// in memory.
			if (_items.Count >= BatchSize)
			{
				BulkInsert();
			}
		}

		void BulkInsert()
		{
			// Keeps Dispose from running an empty bulk copy and raising an event with zero posts,
			// as happens when nothing was inserted or the count was an exact multiple of
			// BatchSize.
			if (_items.Count <= 0) return;
			BulkInsertDbAuditHistory(_ctx.Database.Connection.ConnectionString, _items);
			// The event fires after the write and before the buffer is cleared, so it reports the
			// size of this chunk. If WriteToServer throws, neither step runs.
			OnBulkInsertPerformed(_items.Count);
			_items.Clear();
		}

		public void Dispose()
		{
			BulkInsert();
			_ctx?.Dispose();
		}

		private static void BulkInsertDbAuditHistory(string connectionString, IEnumerable<DbAuditHistory> list)
		{
			using var bulkCopy = new SqlBulkCopy(connectionString);
			// AuditHistoryMap configures the bulk copy before the table built from the list is
			// written.
			AuditHistoryMap.ConfigureBulkCopyOperation(bulkCopy);
			bulkCopy.WriteToServer(ToDataTable(list));
		}

		void OnBulkInsertPerformed(int noOfPosts)
		{
			var args = new BulkInsertPerformedEventArgs
			{
				NoOfPosts = noOfPosts
			};
			BulkInsertPerformed?.Invoke(this, args);
		}

		/// <summary>
		/// Creates one column for each property of T, found through TypeDescriptor. Nullable
		/// properties use their underlying type, because DataTable columns cannot be
		/// Nullable&lt;T&gt;, and null values become DBNull.
		/// </summary>
		private static DataTable ToDataTable<T>(IEnumerable<T> data)
		{
			var properties = TypeDescriptor.GetProperties(typeof(T));
			var table = new DataTable();
			foreach (PropertyDescriptor prop in properties)
				table.Columns.Add(prop.Name, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
			foreach (var item in data)
			{
				var row = table.NewRow();
				foreach (PropertyDescriptor prop in properties)
					row[prop.Name] = prop.GetValue(item) ?? DBNull.Value;
				table.Rows.Add(row);
			}
			return table;
		}
	}
}
