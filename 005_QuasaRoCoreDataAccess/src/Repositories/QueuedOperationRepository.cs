/*
 * Holds queued background operations and hands them to workers one at a time, lowest Priority
 * number first. Create serializes the optional argument to JSON and computes a priority from a
 * per-operation default, a caller offset and a fixed delay penalty. It then stores the row through
 * the overridden Create, which skips the insert when an identical operation is still pending.
 * GetNextUpdate claims a row in one SQL batch: either a row not yet started or one whose start is
 * older than the timeout. The other methods only count or query the table.
 */
using System;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using Microsoft.OData.UriParser;
using Newtonsoft.Json;

namespace QuasaRo.Core.DataAccess.Repositories
{
    class QueuedOperationRepository : CrudRepositoryBase<DbQueuedOperation, int>, IQueuedOperationRepository
    {
        public virtual int Create(
            QueuedOperations operation,
            object argument = null,
            DateTime? started = null,
            bool? delayed = null,
            int priorityOffset = 0)
        {
            string serializedArgument = null;
            if (argument != null)
            {
                serializedArgument = JsonConvert.SerializeObject(argument);
            }
            // Summing in long keeps int.MaxValue plus a positive offset from overflowing before
            // Math.Min clamps it. Example: FireLifeCycleEvent (10) with offset 5 and delayed gives
            // 10 + 5 + 3000 = 3015, which sorts after OrphanedItemsCleanup (3000).
            long priority = (long)GetDefaultPriority(operation) + priorityOffset + (delayed == true ? 3000 : 0); // higher = lower priority
            var dbItem = new DbQueuedOperation
            {
                Operation = operation,
                Argument = serializedArgument,
                Started = started,
                Priority = (int)Math.Min(priority, int.MaxValue)
            };
            
            Create(dbItem);
            // When a pending duplicate already exists, this is the Id of that existing row, copied
            // in by the overridden Create.
            return dbItem.Id;
        }

        /// <summary>
        /// Lower values are picked first. Any value below 3000 plus the 3000 delay penalty still
        /// sorts after every listed default.
        /// </summary>
        public int GetDefaultPriority(QueuedOperations operation)
        {
            switch (operation)
            {
                // high priority
                // events for front-end caches
                case QueuedOperations.FireLifeCycleEvent: return 10;
                case QueuedOperations.FireMediaItemLifecycleUpdateEntityIdEvent: return 20;
                // user should see processes thumbs
                case QueuedOperations.RawProcessing: return 50;
                // this is just processing to speed up thumb creation
                case QueuedOperations.PreCreateThumb: return 60;
                case QueuedOperations.RecalculateMediaFormats: return 90;

                // mid priority
                case QueuedOperations.FireMetaDataChangedAvailableEmailWarning: return 100;
                // Operations that share a value are ordered among themselves by Started in
                // GetNextUpdate's query.
                case QueuedOperations.FireVaultLifeCycleEvent: return 100;
                case QueuedOperations.FireCategoryLifeCycleEvent: return 100;
                case QueuedOperations.UpdateMetadataIndex: return 100;
                case QueuedOperations.SyncExternalStorage: return 100;
                case QueuedOperations.RefreshPublishedMedia: return 100;
                case QueuedOperations.FireUserLifeCycleEvent: return 100;

                // lowest priority that should be ok to wait for the system
                case QueuedOperations.FireMediaItemOperationalUpdated: return 900;
                case QueuedOperations.ExcelExport: return 1000;
                case QueuedOperations.FireMetaDataChangedEvent: return 2000;
                case QueuedOperations.FireExportHistoryOperationalUpdated: return 2500;
                case QueuedOperations.FireCreateBearerAfterTranscode: return 2600; // at month of writing, start cleanup-job for media often within 10 min interval
                case QueuedOperations.OrphanedItemsCleanup: return 3000;
            }

            // Operations not listed get int.MaxValue and are picked last; adding a positive offset
            // or the delay to this value stays at int.MaxValue.
            return int.MaxValue;
        }

        public override void Create(DbQueuedOperation item)
        {
            using (var ctx = CreateContext())
            {
                // Only pending rows (Started null) count as duplicates. A started or timed-out row
                // with the same operation and argument does not block a new one. On a match, the
                // caller's item receives the stored Id and Priority, and the newly computed
                // priority is not applied to the existing row.
                var foundItem = ctx.QueuedOperations.FirstOrDefault(i => i.Operation == item.Operation && i.Argument == item.Argument && i.Started == null);
                if (foundItem != null)
                {
                    item.Id = foundItem.Id;
                    item.Priority = foundItem.Priority;
                    return;
                }
                ctx.QueuedOperations.Add(item);
                ctx.SaveChanges();
            }
        }

        /// <summary>
        /// This async path counts only pending matches and leaves item.Id unset on a
        /// duplicate, unlike the synchronous Create.
        /// </summary>
        public override async Task CreateAsync(DbQueuedOperation item)
        {
            using (var ctx = CreateContext())
            {
                var existing = await ctx.QueuedOperations.CountAsync(i => i.Operation == item.Operation && i.Argument == item.Argument && i.Started == null);
                if (existing > 0) return;
                
                ctx.QueuedOperations.Add(item);
                await ctx.SaveChangesAsync();
            }
        }

        public virtual DbQueuedOperation GetNextUpdate(TimeSpan timeout)
        {
            // Rows started at or before this moment count as abandoned and are handed out again.
            // Example: with a 10-minute timeout at 12:00, a row started 11:45 is reclaimed and one
            // started 11:55 is not.
            var limit = DateTime.UtcNow.Subtract(timeout);
            using (var context = CreateContext())
            {
                // The row is selected before Started is stamped, so the returned object still
                // carries its previous Started value. When nothing qualifies, a placeholder row
                // with Id 0 is returned so the result still maps to DbQueuedOperation.
                var res = context.Database.SqlQuery<DbQueuedOperation>(@"
DECLARE @id int
SELECT @id = (SELECT TOP 1 id from QueuedOperations WHERE Started IS NULL or Started<=@limit order by Priority, Started)
IF @id>0
BEGIN
    SELECT * FROM QueuedOperations where Id=@id
    UPDATE QueuedOperations SET Started=GETUTCDATE() WHERE  Id=@id
END
ELSE
    SELECT 0 Id, 0 Operation, null Argument, null Started,0 Priority
",
                    new SqlParameter("@limit", limit)
                    ).ToList();
                if (res.Count == 0) return null;
                if (res.Count > 1) throw new QuasaRoException("GetNextUpdate returned more than one post");
                // The Id 0 placeholder row from the ELSE branch means no work is available.
                return res[0].Id == 0 ? null : res[0];
            }
        }
        
        public virtual async Task<int> GetNoOfUpdatesAsync()
        {
            using (var ctx = CreateContext())
            {
                // Started rows are included, so this counts everything still in the table, not
                // just pending work.
                return await ctx.QueuedOperations.CountAsync();
            }
        }

        public virtual async Task<ODataResponse<DbQueuedOperation>> QueryAsync(ODataUriParser parser)
        {
            using (var ctx = CreateContext())
            {
                // Rows are read untracked, and the parser's query options are applied before the
                // list is materialized.
                var q = ODataEntityFrameWorkUtil.ApplyParser(ctx.QueuedOperations.AsNoTracking(), parser);
                return new ODataResponse<DbQueuedOperation> { Value = await q.ToListAsync() };
            }
        }
    }
}
