using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Search;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Configuration;
using StructureMap;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Provides database access for  accessing and manipulating <see cref="DbMediaItem"/> and related media item entities.
    /// </summary>
    internal partial class MediaItemRepository : IvRepositoryBase, IMediaItemRepository
    {
        /// <summary>
        /// Removes all non-needed references to given media item - this method is only called as part of permanent deletion 
        /// process and only called when it is assumed that all references to media item are described in the <see cref="DeleteDbMediaItemReference"/>
        /// as purge is made inside select-update loop to prevent media being published while purge is ongoing.
        /// 
        /// NOTE: The variable naming is unfortunately quite weird here; the first and second 'reference' naming refers to a conceptual
        /// thing in SQL where for instance <see cref="DbMediaContentReference"/> refers to primary key of <see cref="DbMediaContent"/> -
        /// however first reference is dropped as unnecessary.
        /// </summary>
        public virtual void CleanUpMediaItem(DeleteDbMediaItemReference mediaItemReference)
        {
            using (IVContext ctx = CreateContext())
            {
                // Parameters are named @p0..@pN-1 in array order, so each statement below rebuilds
                // the same placeholder list from this one array. For example, three ids give
                // "@p0,@p1,@p2".
                string[] mediaContentReferences = mediaItemReference.Versions.SelectMany(v => v.MediaContentReferences).Select(m => m.MediaContentReferenceId).ToArray();
                ctx.Database.CommandTimeout = ApplicationSettings.Instance.DatabaseCommandTimeout;

                // When the item has no content references, the three statements are skipped
                // entirely, because an empty IN () list is not valid SQL.
                if (mediaContentReferences.Length > 0)
                {

                    // First break potential circular link between main publish links and secondary redirect links: 
                    // - Simplest MediaContentReference has only PublishedMediaContentReferenceId (required, so it cannot be null)
                    // - Redirect links will then additionally have RedirectPublishingContentReferenceId set
                    ctx.Database.ExecuteSqlCommand($@"UPDATE PublishedMediaContentReferences SET RedirectTo=NULL
        WHERE RedirectTo IN (
            SELECT PublishedMediaContentReferenceId
            FROM PublishedMediaContentReferences  p
WHERE MediaContentReferenceId IN ({string.Join(",", Enumerable.Range(0, mediaContentReferences.Length).Select(i => $"@p{i}"))}))", mediaContentReferences.Select((m, i) => new SqlParameter($"@p{i}", m)).Cast<object>().ToArray());

                    // Clear up joining tables
                    ctx.Database.ExecuteSqlCommand($@"DELETE FROM PublishedMediaContentReferences
WHERE MediaContentReferenceId IN ({string.Join(",", Enumerable.Range(0, mediaContentReferences.Length).Select(i => $"@p{i}"))})", mediaContentReferences.Select((m, i) => new SqlParameter($"@p{i}", m)).Cast<object>().ToArray());

                    // Child rows in PublishedMediaContentReferences are deleted first, so these
                    // rows are no longer referenced when they are removed here.
                    ctx.Database.ExecuteSqlCommand($@"DELETE FROM MediaContentReferences
WHERE MediaContentReferenceId IN ({string.Join(",", Enumerable.Range(0, mediaContentReferences.Length).Select(i => $"@p{i}"))})", mediaContentReferences.Select((m, i) => new SqlParameter($"@p{i}", m)).Cast<object>().ToArray());
                    
                }
                // Make sure this is nulled - due to subsequent DELETE operation this isn't strictly required, but it is better to have this always checked - intermediate state is valid in here
                ctx.Database.ExecuteSqlCommand($"UPDATE MediaItems SET CurrentVersionId = null WHERE MediaItemId=@mediaItemId", new SqlParameter("@mediaItemId", mediaItemReference.MediaItemId));
                
                // The version count can be zero. The guard avoids issuing an empty IN () list,
                // just as the content reference guard does.
                if (mediaItemReference.Versions.Count > 0)
                {
                    // Media versions are to be treated: Delete those media versions that have been reported by DbMediaItem - 
                    // some of such versions may have not been discovered by DbMediaItem descriptor as due to use of approximate snapshot isolation not 
                    // all related versions are discovered
                    ctx.Database.ExecuteSqlCommand($"DELETE FROM MediaVersions WHERE Id IN ({string.Join(",", Enumerable.Range(0, mediaItemReference.Versions.Count).Select(i => $"@p{i}"))})", mediaItemReference.Versions.Select((v, i) => new SqlParameter($"@p{i}", v.VersionId)).Cast<object>().ToArray());
                }

                // Remove media share data
                ctx.Database.ExecuteSqlCommand("DELETE FROM MediaShareItems WHERE MediaItemId=@mediaItemId", new SqlParameter("@mediaItemId", mediaItemReference.MediaItemId));
                
                // Remove collection media data
                ctx.Database.ExecuteSqlCommand("DELETE FROM CollectionMedia WHERE MediaItemId=@mediaItemId", new SqlParameter("@mediaItemId", mediaItemReference.MediaItemId));

                AuditHistoryRequest consentUserAuditRequest = AuditHistoryRequest.Create<MediaItemConsentUserAgreements>(mediaItemReference.MediaItemId);
                // Key2 is ignored so that audit rows for every consent user linked to this media
                // item are removed, not just the rows for one key pair.
                consentUserAuditRequest.IgnoreKey2Value = true;
                AuditHistoryRepository.DeleteMatchingRecords(ctx, consentUserAuditRequest);

                // This request is built by hand with a table name string rather than through the
                // typed Create helper. The table name must match the audit table naming exactly.
                AuditHistoryRequest consentAuditRequest = new AuditHistoryRequest
                {
                    Table = "MediaItemAgreements",
                    Key1 = mediaItemReference.MediaItemId,
                    IgnoreKey2Value = true
                };
                // Both audit deletions share ctx, so they run on the same context as the SQL
                // statements above. They come before the final MediaItems delete.
                AuditHistoryRepository.DeleteMatchingRecords(ctx, consentAuditRequest);

                // Finally remove actual media item - Version-specific data (I'm thinking of user metadata here) is left to be removed with suitable
                // method call
                ctx.Database.ExecuteSqlCommand("DELETE FROM MediaItems WHERE MediaItemId=@mediaItemId", new SqlParameter("@mediaItemId", mediaItemReference.MediaItemId));
            }
        }

        /// <summary>
        /// Retrieves maximum id of media item - id would be null if no media items exists.
        /// </summary>
        public virtual int? GetMaxId()
        {
            using (IVContext ctx = CreateContext())
            {
                // Ordering descending and taking the first row yields null rather than throwing
                // when the table is empty. The ?. operator carries that null through to the
                // result.
                return ctx.MediaItems.OrderByDescending(m => m.MediaItemId).FirstOrDefault()?.MediaItemId;
            }
        }

        /// <summary>
        /// Finds published items that have the provided consent id linked.
        /// </summary>
        public virtual async Task<Dictionary<int, int>> FindPublishedItemsAssociatedWithConsentsAsync(IEnumerable<IConsentUserAgreementKey> consentUserAgreements)
        {
            using (IVContext ctx = CreateContext())
            {
                // The connection is opened explicitly so that the raw commands created from it
                // below can execute. Entity Framework does not open it for DbCommand use.
                await ctx.Database.Connection.OpenAsync();
                // Use hand-optimized SQL
                Dictionary<int, int> mediaIds = new Dictionary<int, int>();
                // The query runs once per agreement. The dictionary value counts how many of the
                // given agreements match each published media item. For example, if item 7 matches
                // two agreements, the result holds [7] = 2.
                foreach (IConsentUserAgreementKey consentUserAgreement in consentUserAgreements)
                {
                    // DISTINCT keeps an item that has several published references to one count
                    // per agreement. Only the current version of non-deleted items is considered.
                    const string sql = @"
SELECT distinct mi.mediaItemId 
FROM mediaItems mi
INNER JOIN mediaVersions mv on mi.currentVersionId = mv.id
INNER JOIN mediaContentReferences m on mv.id=m.versionId
INNER JOIN publishedMediaContentReferences p on m.mediaContentReferenceId=p.mediaContentReferenceId
INNER JOIN mediaItemConsentUserAgreements c on mi.mediaItemId=c.mediaItemId
WHERE mi.deleted=0 AND c.consentUserId=@consentUserId AND c.consentAgreementId=@consentAgreementId
";

                    // Use plain database command to allow usage of SQL that's easier to optimize :-)
                    using (DbCommand cmd = ctx.Database.Connection.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.Parameters.Add(new SqlParameter("@consentUserId", consentUserAgreement.ConsentUserId));
                        cmd.Parameters.Add(new SqlParameter("@consentAgreementId", consentUserAgreement.ConsentAgreementId));

                        using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                int mediaItemId = reader.GetInt32(0);
                                // This is the count increment described above. It must stay per
                                // agreement, which DISTINCT in the query guarantees.
                                if (mediaIds.ContainsKey(mediaItemId)) mediaIds[mediaItemId]++;
                                else mediaIds.Add(mediaItemId, 1);
                            }
                        }
                    }
                }

                // This closes the connection that was opened explicitly above. The using block on
                // ctx still disposes the context, even if an exception occurs before this line.
                ctx.Database.Connection.Close();
                return mediaIds;
            }
        }

        /// <summary>
        /// This method can be used to examine if network transactional layer has successfully removed specified set of items
        /// </summary>
        public virtual bool IsMediaItemRemoved(int mediaItemId)
        {
            using (IVContext ctx = CreateContext())
            {
                // Find may return a tracked entity without a database round trip. Here it is a
                // fresh context, so the row is always read from the database.
                DbMediaItem item = ctx.MediaItems.Find(mediaItemId);
                // A missing row means the permanent purge has completed.
                if (item == null) return true;
                // If the row still exists but is not flagged Deleted, no deletion was requested at
                // all. This is treated as an error rather than as "not yet removed".
                if (!item.Deleted) throw new QuasaRoCoreException($"MediaItem {mediaItemId} is not marked for delete");
                // The row is still present but marked Deleted, so removal is still pending.
                return false;
            }
        }

        /// <summary>
        /// Describes a state change of a media item.
        /// </summary>
        private class Modification
        {
            public int MediaItemId { get; set; }

            public AssetStates OldState { get; set; }

            public AssetStates NewState { get; set; }
        }
    }
}
