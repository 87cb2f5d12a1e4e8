/*
 * Stores, changes, soft-deletes and reads media items through Entity Framework, with each public
 * method opening its own context from CreateContext and disposing it before returning. Create and
 * Update attach related entities that already exist as unchanged so that only the item and its
 * version are written. Deletion, cleanup queueing and undeletion run as raw SQL updates that flip
 * Deleted flags on MediaItems, MediaVersions and MediaShareItems rather than removing rows.
 * RecalculateState walks all media items in batches of 250 and rewrites the two low state bits
 * from share and publish data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Threading;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Exceptions;
using QuasaRo.Core.Common.Search;
using QuasaRo.Core.Transactions;

namespace QuasaRo.Core.DataAccess.Repositories
{
    partial class MediaItemRepository : IvRepositoryBase, IMediaItemRepository
    {
        /// <summary>
        /// Orders versions by a MediaItemSortOrders value; None falls through to ascending
        /// MediaItemId, so callers always get a stable order, and any value without a case throws
        /// NotImplementedException.
        /// </summary>
        private static IQueryable<DbMediaVersion> ApplySortOrder(IQueryable<DbMediaVersion> mediaVersions, MediaItemSortOrders sortOrder)
        {
            switch (sortOrder)
            {
                case MediaItemSortOrders.DateAdded:
                    return mediaVersions.OrderBy(m => m.Created);

                case MediaItemSortOrders.DateAddedDecending:
                    return mediaVersions.OrderByDescending(m => m.Created);

                case MediaItemSortOrders.Name:
                    return mediaVersions.OrderBy(m => m.Name);

                case MediaItemSortOrders.NameDecending:
                    return mediaVersions.OrderByDescending(m => m.Name);

                case MediaItemSortOrders.MediaItemIdDescending:
                    return mediaVersions.OrderByDescending(m => m.MediaItemId);

                case MediaItemSortOrders.None:
                case MediaItemSortOrders.MediaItemId:
                    return mediaVersions.OrderBy(m => m.MediaItemId);

                default:
                    throw new NotImplementedException($"Sort order {sortOrder} is not implemented.");
            }
        }

        /// <summary>
        /// Same mapping as the version overload, but date and name orders read through the
        /// MediaVersion navigation property, while the id orders use the item's own MediaItemId.
        /// </summary>
        private static IQueryable<DbMediaItem> ApplySortOrder(IQueryable<DbMediaItem> mediaItems, MediaItemSortOrders sortOrder)
        {
            switch (sortOrder)
            {
                case MediaItemSortOrders.DateAdded:
                    return mediaItems.OrderBy(m => m.MediaVersion.Created);

                case MediaItemSortOrders.DateAddedDecending:
                    return mediaItems.OrderByDescending(m => m.MediaVersion.Created);

                case MediaItemSortOrders.Name:
                    return mediaItems.OrderBy(m => m.MediaVersion.Name);

                case MediaItemSortOrders.NameDecending:
                    return mediaItems.OrderByDescending(m => m.MediaVersion.Name);

                case MediaItemSortOrders.MediaItemIdDescending:
                    return mediaItems.OrderByDescending(m => m.MediaItemId);

                case MediaItemSortOrders.None:
                case MediaItemSortOrders.MediaItemId:
                    return mediaItems.OrderBy(m => m.MediaItemId);

                default:
                    throw new NotImplementedException($"Sort order {sortOrder} is not implemented.");
            }
        }

        public virtual void Create(DbMediaItem mediaItem)
        {
            // The version is required because it is split off and inserted separately below; a
            // missing one would leave an item with no current version.
            if (mediaItem.MediaVersion == null) throw new QuasaRoCoreException("Cannot create a DbMediaItem without a MediaVersion");

            using (var context = CreateContext())
            {
                // The scope wraps all three SaveChanges calls, so a failure in a later step rolls
                // back the item inserted earlier, and ts.Complete is reached only when every step
                // succeeded.
                using (var ts = new CoreTransactionScope(System.Transactions.TransactionScopeOption.Required, IsolationLevel.Unspecified))
                {
                    //Set all objects to the context as unchanged    
                    context.MarkDetachedObjectAsUnchanged(mediaItem.Vault);
                    // Categories, agreements and consent agreements are existing rows, and marking
                    // them unchanged makes Add create only the link rows instead of inserting
                    // copies of them.
                    if (mediaItem.Categories != null)
                    {
                        foreach (var cat in mediaItem.Categories)
                        {
                            context.MarkDetachedObjectAsUnchanged(cat);
                        }
                    }
                    if (mediaItem.Agreements != null)
                    {
                        foreach (var rule in mediaItem.Agreements)
                        {
                            context.MarkDetachedObjectAsUnchanged(rule);
                        }
                    }
                    if (mediaItem.ConsentUserAgreements != null)
                    {
                        foreach (var cua in mediaItem.ConsentUserAgreements)
                        {
                            context.MarkDetachedObjectAsUnchanged(cua);
                        }
                    }

                    //Store the version for use at a later time
                    var version = mediaItem.MediaVersion;
                    // Detaching the version lets the item be inserted alone first, because the
                    // version row needs the item's generated MediaItemId and the item in turn
                    // stores the version's Id.
                    mediaItem.MediaVersion = null;  //we need this because we need an ID first

                    context.MediaItems.Add(mediaItem); // will generate the ID for the media item.
                    context.SaveChanges(); // insert it

                    // Add the metadata
                    if (version.Metadata != null)
                    {
                        foreach (var metadata in version.Metadata)
                        {
                            // Languages and metadata definitions are shared lookup rows, and
                            // without this the version insert would try to insert them again with
                            // its metadata.
                            context.MarkDetachedObjectAsUnchanged(metadata.Language);
                            context.MarkDetachedObjectAsUnchanged(metadata.MetadataDefinition);
                        }
                    }

                    // Fix the remaining properties of the version and insert it
                    version.MediaItemId = mediaItem.MediaItemId;
                    // Leading and trailing whitespace is removed before storing, and a null name
                    // stays null.
                    version.Name = version.Name?.Trim();

                    context.MediaVersions.Add(version);
                    context.SaveChanges(); // insert it including metadata


                    // Store the version ID in the media item and update
                    mediaItem.CurrentVersionId = version.Id;

                    // Required to be able to use the ID property
                    mediaItem.MediaVersion = version;

                    // Third save: now that both IDs exist, this writes CurrentVersionId back onto
                    // the already inserted item row.
                    context.SaveChanges(); // update media item
                    ts.Complete();
                }
            }
        }

        public virtual void Update(DbMediaItem mediaItem)
        {
            if (mediaItem == null) throw new ArgumentNullException("mediaItem");

            // Save new version if present
            if (mediaItem.MediaVersion != null)
            {
                // The version is saved through the version repository before the item's context is
                // opened, in its own call, so it is written even if the item save below then
                // fails.
                MediaVersionRepository.Update(mediaItem.MediaVersion);
            }

            using (var context = CreateContext())
            {
                //Set all non-changed objects to the context as unchanged                    
                context.MarkDetachedObjectAsUnchanged(mediaItem.Vault);
                // The version was just saved above, so it is attached unchanged here and the item
                // save does not write it a second time.
                context.MarkDetachedObjectAsUnchanged(mediaItem.MediaVersion);
                if (mediaItem.Categories != null)
                {
                    foreach (var cat in mediaItem.Categories)
                    {
                        context.MarkDetachedObjectAsUnchanged(cat);
                    }
                }
                if (mediaItem.Agreements != null)
                {
                    foreach (var rule in mediaItem.Agreements)
                    {
                        context.MarkDetachedObjectAsUnchanged(rule);
                    }
                }

                // Attach is only needed for an item loaded by another context; an item already
                // tracked here must not be attached twice.
                if (context.Entry(mediaItem).State == EntityState.Detached)
                    context.MediaItems.Attach(mediaItem);

                // Forces the item's row to be written as modified even though its properties were
                // never compared with the database.
                context.MarkUnchangedObjectAsModified(mediaItem);
                // DbUpdateConcurrencyException derives from DbUpdateException, so its catch must
                // come first or concurrency conflicts would be reported as plain update failures.
                try
                {
                    context.SaveChanges();
                }
                catch (System.Data.Entity.Infrastructure.DbUpdateConcurrencyException dbEx)
                {
                    throw new DatabaseConcurrencyException(dbEx.Message, dbEx);
                }
                catch (System.Data.Entity.Infrastructure.DbUpdateException dbEx)
                {
                    throw new DatabaseUpdateException(dbEx.Message, dbEx);
                }
            }
        }

        /// <summary>
        /// Soft-deletes items with their versions and share items; the id sequence is listed once
        /// so it is not enumerated twice, and an empty list returns before any context is opened.
        /// </summary>
        public virtual void DeleteItems(IEnumerable<int> mediaItemIds, bool expireImmediately)
        {
            var items = mediaItemIds.ToList();
            if (!items.Any()) return;

            using (var context = CreateContext())
            {
                // DeletedDate is normally the database's current UTC time; with expireImmediately
                // it gets the same fixed date that QueueForCleanup writes.
                var deletedDateSql = "getutcdate()";
                if (expireImmediately)
                {
                    deletedDateSql = "'1900-01-01'";
                }
                // Ids are sent in groups of up to 500 per IN list, so 1,200 ids run as batches of
                // 500, 500 and 200, each issuing three separate update statements.
                foreach (var batch in items.Batch(500))
                {
                    var batchCsv = batch.Select(i => i.ToString()).Csv();
                    context.Database.ExecuteSqlCommand($"UPDATE MediaItems set Deleted=1, DeletedDate={deletedDateSql} where MediaItemId IN({batchCsv})");
                    context.Database.ExecuteSqlCommand($"UPDATE MediaVersions set Deleted=1 where MediaItemId IN({batchCsv})");
                    context.Database.ExecuteSqlCommand($"UPDATE MediaShareItems set Deleted=1 where MediaItemId IN({batchCsv})");
                }
            }
        }

        /// <summary>
        /// Only touches an item whose Deleted flag is already 1, so calling it for a live item
        /// changes nothing; nameof keeps the column names in step with the entity's property names.
        /// </summary>
        public virtual void QueueForCleanup(int mediaItemId)
        {
            using (var context = CreateContext())
            {
                context.Database.ExecuteSqlCommand(
                    $"UPDATE MediaItems set {nameof(DbMediaItem.DeletedDate)}='1900-01-01' where {nameof(DbMediaItem.MediaItemId)} = {mediaItemId} and {nameof(DbMediaItem.Deleted)}=1");
            }
        }

        public virtual void DeleteItemsInVault(int vaultId)
        {
            using (var context = CreateContext())
            {
                // The {0} placeholder is sent by Entity Framework as a parameter holding vaultId.
                context.Database.ExecuteSqlCommand("update MediaItems Set Deleted=1,DeletedDate=getutcdate() WHERE VaultId={0}", vaultId); 

                // These two joins match every deleted media item, not only those in this vault, so
                // they also flag versions and share items of items deleted earlier that are still
                // marked live; the <>1 filter skips rows already flagged.
                context.Database.ExecuteSqlCommand("update MediaVersions Set Deleted=1 FROM MediaVersions INNER JOIN MediaItems ON MediaVersions.MediaItemId = MediaItems.MediaItemId WHERE MediaItems.Deleted=1 AND MediaVersions.Deleted<>1"); 
                context.Database.ExecuteSqlCommand("UPDATE MediaShareItems set Deleted=1 FROM MediaShareItems INNER JOIN MediaItems ON MediaShareItems.MediaItemId = MediaItems.MediaItemId WHERE MediaItems.Deleted=1 AND MediaShareItems.Deleted<>1");
            }
        }

        public virtual DbMediaItem GetMediaItem(int mediaItemId, bool populateCategoriesAndMetadata = false)
        {
            using (var context = CreateContext())
            {
                // Only the included navigation properties are loaded by this query; the context is
                // disposed on return, so anything else stays unloaded on the returned entity.
                var dbQuery = context.MediaItems.Include(m => m.MediaVersion);
                if (populateCategoriesAndMetadata)
                {
                    dbQuery = dbQuery
                        .Include(m => m.Categories)
                        .Include(m => m.MediaVersion.Metadata);
                };
                // Returns null both when the id does not exist and when the item is soft-deleted.
                return dbQuery.SingleOrDefault(m => m.MediaItemId == mediaItemId && !m.Deleted);
            }
        }

        public virtual List<DbMediaItem> GetMediaItemsInVault(int vaultId)
        {
            using (var context = CreateContext())
            {
                // Loads the items without their versions, categories or metadata.
                return context.MediaItems.Where(m => m.VaultId == vaultId && !m.Deleted).ToList();
            }
        }

        public virtual void UpdateVault(int mediaItemId, int vaultId)
        {
            using (var context = CreateContext())
            {
                // Find looks in the context's tracked entities before querying, and it does not
                // filter on Deleted, so a soft-deleted item can still be moved to another vault.
                var mediaItem = context.MediaItems.Find(mediaItemId);
                if (mediaItem == null) throw new QuasaRoCoreException($"Cannot find media item with id {mediaItemId}");
                mediaItem.VaultId = vaultId;
                context.SaveChanges();
            }
        }

        public virtual int RecalculateState(Jobs.IBatchJobLogger logger, ICancellationToken cancellationToken, bool warnOnUpdate)
        {
            using (var context = CreateContext())
            {
                // The cursor script below checks every item in a batch one at a time, so the
                // command timeout is raised to 300 seconds.
                context.Database.CommandTimeout = 300; // 5 minutes
                // Counts all items, deleted ones included, which matches the CTE that numbers
                // every row of MediaItems.
                var count = context.MediaItems.Count();
                var batchSize = 250;
                var updatedCount = 0;
                logger?.UpdateProgress(0, $"Processed 0 of {count} and modified {updatedCount} items");
                // RowNumber starts at 1 and the script keeps rows with RowNumber > @from and <=
                // @to, so with 600 items the batches cover rows 1-250, 251-500 and 501-750; zero
                // items means no batch runs.
                for (var fromId = 0; fromId < count; fromId += batchSize)
                {
                    // Cancellation is checked only between batches, and each batch's updates are
                    // already committed when it throws.
                    cancellationToken?.ThrowIfCancellationRequested();

                    //UDPADTE MediaItem Shared and Published State
                    var fromIdParam = new SqlParameter("@from", SqlDbType.Int);
                    var toIdParam = new SqlParameter("@to", SqlDbType.Int);
                    fromIdParam.Value = fromId;
                    toIdParam.Value = fromId + batchSize;
                    // For each item the script sets bit 1 if any share item exists and bit 2 if
                    // any version has a published content reference, keeping the other bits: state
                    // 5 with only a publish gives (5 & ~3) | 2 = 6, so the item is updated and
                    // returned as a modification.
                    var modifications =
                        context.Database.SqlQuery<Modification>(@"
DECLARE @Modifications TABLE(MediaItemId int, OldState int, NewState int)

DECLARE @mediaItemId INT
DECLARE @state INT
DECLARE @newState INT
DECLARE @shared int
DECLARE @published int
DECLARE mi_cursor CURSOR FOR
WITH MediaItemCTE AS
 ( SELECT MediaItemId, State
   ,ROW_NUMBER() OVER (ORDER BY MediaItemId) AS RowNumber
   from MediaItems
 )
SELECT  MediaItemId, State
FROM MediaItemCTE
WHERE RowNumber > @from AND RowNumber <= @to
ORDER BY MediaItemId

--SELECT MediaItemId, State FROM MediaItems

OPEN mi_cursor
FETCH NEXT FROM mi_cursor INTO @mediaItemId, @state

WHILE @@FETCH_STATUS = 0
BEGIN
    SET @shared = CASE WHEN EXISTS (SELECT * FROM MediaShareItems msi where msi.mediaitemid=@MediaItemId) THEN 1 ELSE 0 END
    SET @published = CASE WHEN EXISTS (SELECT * FROM mediaVersions mv INNER JOIN MediaContentReferences mcr on mv.id=mcr.VersionId INNER JOIN PublishedMediaContentReferences pmcr ON pmcr.MediaContentReferenceId=mcr.MediaContentReferenceId WHERE mv.mediaitemid=@MediaItemId) THEN 2 ELSE 0 END
    SET @newState = @state &~3|( @shared+@published)

    IF(@newState<>@state)
    BEGIN
        --print 'Add published status for '+CAST(@MediaItemId as nvarchar)
        INSERT INTO @Modifications VALUES(@mediaItemId,@state,@newState)
        UPDATE MediaItems set State=@newState where MediaItemId=@mediaItemId
    END

    FETCH NEXT FROM mi_cursor INTO @mediaItemId, @state
END
CLOSE mi_cursor
DEALLOCATE mi_cursor

SELECT * from @Modifications
", fromIdParam, toIdParam).ToList();
                    updatedCount += modifications.Count;
                    if (warnOnUpdate)
                    {
                        foreach (var m in modifications)
                        {
                            logger?.Warn($"Updated MediaItem {m.MediaItemId} from {m.OldState} to {m.NewState}", null);
                        }
                    }
                    // The last batch can extend past count, so the progress figure is capped at
                    // count and reaches exactly 100 percent.
                    var progress = Math.Min(count, fromId + batchSize);
                    logger?.UpdateProgress((int)((progress * 100.0) / count), $"Processed {progress} of {count} and modified {updatedCount} items");
                }

                return updatedCount;
            }
        }

        public virtual IList<DbMediaItem> GetDeletedMedia(int skip, int take)
        {
            using (var context = CreateContext())
            {
                // Pages soft-deleted items by most recent DeletedDate first, with their current
                // version loaded.
                return context.MediaItems.Where(m => m.Deleted)
                    .Include(m => m.MediaVersion)
                    .OrderByDescending(m => m.DeletedDate)
                    .Skip(skip)
                    .Take(take)
                    .ToList();
            }
        }

        public virtual void UndeleteMedia(int id)
        {
            using (var context = CreateContext())
            {
                var mediaItemId = new SqlParameter("@mediaItemId", SqlDbType.Int) { Value = id };
                // Restores the item, its versions and its share items by MediaItemId and clears
                // DeletedDate, so the item is no longer picked up by date-based cleanup.
                context.Database.ExecuteSqlCommand("UPDATE MediaItems set Deleted=0, DeletedDate=null where MediaItemId = @mediaItemId", mediaItemId);
                context.Database.ExecuteSqlCommand("UPDATE MediaVersions set Deleted=0 where MediaItemId = @mediaItemId", mediaItemId);
                context.Database.ExecuteSqlCommand("UPDATE MediaShareItems set Deleted=0 where MediaItemId = @mediaItemId", mediaItemId);

                // Content references are keyed by version Id rather than MediaItemId, so the
                // version ids are read first, untracked because only the ids are needed.
                var versionIds = context.MediaVersions
                    .AsNoTracking()
                    .Where(v => v.MediaItemId == id)
                    .Select(v => v.Id)
                    .ToList();

                foreach (var versionId in versionIds)
                {
                    var mediaVersionId = new SqlParameter("@mediaVersionId", SqlDbType.Int) { Value = versionId };
                    context.Database.ExecuteSqlCommand("UPDATE MediaContentReferences set Deleted=0 where VersionId=@mediaVersionId", mediaVersionId);
                }    
            }
        }

        /// <summary>
        /// Calls the shared core export, which differs from the synchronous overload only in its
        /// first argument.
        /// </summary>
        public virtual async Task<IList<IIndexableAsset>> ExportMediaItemIndexAsync(ExportIndexableAssetsRequest exportIndexableAssetsRequest)
        {
            return await ExportMediaItemIndexCoreAsync(false, exportIndexableAssetsRequest);
        }

        public virtual IList<IIndexableAsset> ExportMediaItemIndex(ExportIndexableAssetsRequest exportIndexableAssetsRequest)
        {
            // Blocks the calling thread until the core export task completes, passing true as its
            // first argument.
            return AsyncHelper.RunSync(() => ExportMediaItemIndexCoreAsync(true, exportIndexableAssetsRequest));
        }
    }
}
