using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Audit history repository.
    /// </summary>
    internal class AuditHistoryRepository : CrudRepositoryBase<DbAuditHistory, int>, IAuditHistoryRepository
    {
        /// <summary>
        /// Adds new audit history item.
        /// </summary>
        /// <param name="item">Item to add.</param>
        public override void Create( DbAuditHistory item )
        {
            // The stored date is always set here to the current UTC time, overwriting any value
            // the caller put on the item.
            item.Date = DateTimeOffset.UtcNow;

            base.Create( item );
        }

        /// <summary>
        /// Adds audit history item.
        /// </summary>
        /// <param name="item">Item to add.</param>
        /// <returns>Task that represents async job.</returns>
        public override async Task CreateAsync( DbAuditHistory item )
        {
            // Same timestamping as in Create; the caller's Date is never kept.
            item.Date = DateTimeOffset.UtcNow;

            await base.CreateAsync( item );
        }

        /// <summary>
        /// Deletes audit history item.
        /// </summary>
        /// <param name="id">Item ID.</param>
        /// <returns>True if item was found and deleted. False otherwise.</returns>
        /// <exception cref="NotSupportedException">Always</exception>
        public override bool Delete( int id )
        {
            // History entries cannot be removed one by one; whole-record removal goes through
            // DeleteMatchingRecords or CleanupAsync.
            throw new NotSupportedException( "Delete of audit history is not supported" );
        }

        /// <summary>
        /// Deletes all audit history items.
        /// </summary>
        /// <exception cref="NotSupportedException">Always</exception>
        public override void DeleteAll()
        {
            throw new NotSupportedException( "Delete of audit history is not supported" );
        }

        /// <summary>
        /// Deletes all audit history items.
        /// </summary>
        /// <returns>Task that represents async job.</returns>
        /// <exception cref="NotSupportedException">Always</exception>
        public override Task DeleteAllAsync()
        {
            throw new NotSupportedException( "Delete of audit history is not supported" );
        }

        /// <summary>
        /// Delete AuditHistory item by it's id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        /// <exception cref="NotSupportedException">Always</exception>
        public override Task<bool> DeleteAsync( int id )
        {
            throw new NotSupportedException( "Delete of audit history is not supported" );
        }

        /// <summary>
        /// Updates audit history item.
        /// </summary>
        /// <param name="item">Item to update</param>
        /// <exception cref="NotSupportedException">Always.</exception>
        public override void Update( DbAuditHistory item )
        {
            // Entries are immutable once written.
            throw new NotSupportedException( "Update of audit history is not supported" );
        }

        /// <summary>
        /// Updates audit history item.
        /// </summary>
        /// <param name="id">Item ID to update.</param>
        /// <param name="updateAction">Update action.</param>
        /// <returns>Task that represents async job.</returns>
        /// <exception cref="NotSupportedException">Always.</exception>
        public override Task<DbAuditHistory> UpdateAsync( int id, Func<DbAuditHistory, bool> updateAction )
        {
            throw new NotSupportedException( "Update of audit history is not supported" );
        }

        /// <summary>
        /// Updates audit history item.
        /// </summary>
        /// <param name="item">Item to update</param>
        /// <returns>Task that represents async job.</returns>
        /// <exception cref="NotSupportedException">Always.</exception>
        public override Task UpdateAsync( DbAuditHistory item )
        {
            throw new NotSupportedException( "Update of audit history is not supported" );
        }

        /// <summary>
        /// Gets audit history.
        /// </summary>
        /// <returns>Task that represents async job.</returns>
        public virtual async Task<IList<DbAuditHistory>> GetHistoryAsync( AuditHistoryRequest request )
        {
            using ( IVContext ctx = CreateContext() )
            {
                var queryable = ctx.AuditHistory.Where( a => a.Table == request.Table && a.Key1 == request.Key1 );

                if ( !request.IgnoreKey2Value )
                {
                    if ( request.Key2 is null )
                    {
                        queryable = queryable.Where( a => a.Key2 == null );
                    }
                    else
                    {
                        // Key2 is compared by value only when set; a null Key2 needs the separate
                        // IS NULL filter above, because an equality test against a null parameter
                        // matches no rows in SQL.
                        queryable = queryable.Where( a => a.Key2 == request.Key2.Value );
                    }
                }

                // Ordering by Date before Skip gives a stable oldest-first paging order; without
                // an OrderBy, Entity Framework rejects Skip on an unordered query. Skip(0) returns
                // from the first entry.
                queryable = queryable.OrderBy( a => a.Date ).Skip( request.Skip );

                // A null Take returns every remaining entry after Skip.
                if ( request.Take != null )
                {
                    queryable = queryable.Take( request.Take.Value );
                }

                return await queryable.ToListAsync();
            }
        }

        public virtual void DeleteMatchingRecords( AuditHistoryRequest request )
        {
            using ( IVContext ctx = CreateContext() )
            {
                DeleteMatchingRecords( ctx, request );
            }
        }

        /// <summary>
        /// Runs on the caller's context, so the delete joins whatever connection or transaction
        /// that context holds.
        /// </summary>
        public virtual void DeleteMatchingRecords( IVContext ctx, AuditHistoryRequest request )
        {
            // The statement runs directly against the database, bypassing the Delete overrides
            // that throw, and does not touch entities already tracked by ctx.
            string sql = "DELETE FROM AuditHistory WHERE [Table]=@table and Key1=@key1";

            var t = new SqlParameter( "@table", request.Table );
            var k1 = new SqlParameter( "@key1", request.Key1 );

            // When IgnoreKey2Value is set, every row for the Table and Key1 pair is deleted
            // whatever its Key2, the same filter GetHistoryAsync applies.
            if ( request.IgnoreKey2Value )
            {
                ctx.Database.ExecuteSqlCommand( sql, t, k1 );
            }
            else if ( request.Key2 == null )
            {
                // A null Key2 is matched with IS NULL rather than a parameter, since "Key2=@key2"
                // with a null value never matches a row.
                sql += " and Key2 IS NULL";
                ctx.Database.ExecuteSqlCommand( sql, t, k1 );
            }
            else
            {
                var k2 = new SqlParameter( "@key2", request.Key2 );
                sql += " and Key2=@key2";
                ctx.Database.ExecuteSqlCommand( sql, t, k1, k2 );
            }
        }

        public virtual async Task CleanupAsync( AuditHistoryRequest request )
        {
            using ( var ctx = CreateContext() )
            {
                var queryable = ctx.AuditHistory.Where( a => a.Table == request.Table && a.Key1 == request.Key1 );

                // IgnoreKey2Value is not consulted here: a null Key2 always limits the cleanup to
                // rows whose Key2 is null.
                if ( request.Key2 is null )
                {
                    queryable = queryable.Where( a => a.Key2 == null );
                }
                else
                {
                    queryable = queryable.Where( a => a.Key2 == request.Key2.Value );
                }

                // Matching rows are loaded into memory before removal, so the cost grows with the
                // size of the record's history, unlike the single SQL statement in
                // DeleteMatchingRecords.
                var items = await queryable.ToListAsync();
                ctx.AuditHistory.RemoveRange( items );
                await ctx.SaveChangesAsync();
            }
        }
    }
}
