/*
 * Stores shared media collections through Entity Framework, opening a new context in each public
 * method. Create adds the share, assigns a generated string key, flags its media items and saves,
 * retrying with a new key when the share primary key collides; it then sends one cache
 * notification per newly flagged item. Get returns detached shares without soft-deleted items.
 * Delete soft-deletes a share and its items, then runs raw SQL over media item states.
 * CleanupShares soft-deletes expired shares through Delete and then physically removes every
 * soft-deleted share. Update attaches the share and translates Entity Framework save errors into
 * the application's own exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Infrastructure;

using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Exceptions;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Lib;
using StructureMap;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Repository for shared media collections. Share ids are string keys from KeyGenerator, and
    /// items of a share are marked with AssetStates.MediaShared while they are in at least one live
    /// share.
    /// </summary>
    internal class MediaShareRepository : IvRepositoryBase, IMediaShareRepository
    {
        /// <summary>
        /// Create calls GenerateKey on each attempt; the internal setter lets a different generator
        /// replace the default one set in the constructor.
        /// </summary>
        internal IKeyGenerator KeyGenerator { get; set; }

        public MediaShareRepository()
        {
            KeyGenerator = new WordLikeKeyGenerator();
        }

        public virtual IList<int> Create(DbMediaShare mediaShare)
        {
            var affectedItemIds = new List<int>();
            // The retry loop below runs until Id is non-null, so it needs Id null on entry.
            if(mediaShare.Id != null)
            {
                throw new ArgumentException("Create can only be used to create new mediaShares. (Id must be null)");
            }

            mediaShare.Created = DateTime.Now;

            using (var context = CreateContext())
            {
                // The share is added once; each retry reassigns Id on this same tracked entity
                // instead of adding it again.
                context.MediaShares.Add(mediaShare);

                // Each primary key collision raises this value by one, up to 20: it starts at 10,
                // is 13 after three collisions, and stays at 20 from the tenth collision on.
                var maxRetries = 10;
                do
                {
                    try
                    {
                        mediaShare.Id = KeyGenerator.GenerateKey(maxRetries);
                        var mediaItemIds = new List<int>();
                        // A null Items list is skipped, and the share is saved without items.
                        mediaShare.Items?.ForEach(i =>
                                                      {
                                                          i.MediaShareId = mediaShare.Id;
                                                          mediaItemIds.Add(i.MediaItemId);
                                                      });
                        if (mediaItemIds.Any())
                        {
                            //Update state of mediaitems in the share
                            var items = context.MediaItems.Where(m => mediaItemIds.Contains(m.MediaItemId));

                            foreach (var i in items)
                            {
                                if ((i.State & AssetStates.MediaShared) != AssetStates.MediaShared)
                                {
                                    i.State |= AssetStates.MediaShared;

                                    affectedItemIds.Add(i.MediaItemId);
                                }
                            }
                        }

                        // The share, its item rows and the state changes are saved together in one
                        // SaveChanges.
                        context.SaveChanges();
                    }
                    catch (DbUpdateException ex)
                    {
                        // Without a SqlException, the one case translated is Entity Framework's
                        // own key conflict, which arises when the same MediaItemId appears twice
                        // in Items.
                        var sqlEx = ex.FindException<System.Data.SqlClient.SqlException>();
                        if (sqlEx == null)
                        {
                            if (ex.InnerException != null &&
                                ex.InnerException.GetType() == typeof(UpdateException) &&
                                ex.InnerException.Message.Contains("Conflicting changes detected. This may happen when trying to insert multiple entities with the same key."))
                            {
                                throw new QuasaRoCoreException("Cannot insert duplicates of the same MediaItems in the same MediaShare");
                            }
                            Log.Warn("Create failed, DbUpdateException not interpreted.", ex);
                            throw;
                        }

                        // A foreign key violation on FK_MediaShareItems_MediaItems means a
                        // supplied MediaItemId has no media item.
                        var sqlError = sqlEx.FindSqlError(SqlServerErrorNumbers.SqlStatementConflictedWithConstraint);
                        if ((sqlError?.Message != null) && sqlError.Message.Contains("FK_MediaShareItems_MediaItems"))
                        {
                            throw new QuasaRoCoreException("Cannot create MediaShare. One or more of the supplied MediaItem does not exist.");
                        }

                        sqlError = sqlEx.FindSqlError(SqlServerErrorNumbers.ConstraintViolation);
                        if (sqlError?.Message == null)
                        {
                            throw;
                        }

                        if (sqlError.Message.Contains("PK_MediaShareItems"))
                        {
                            throw new QuasaRoCoreException("Cannot insert duplicates of the same MediaItems in the same MediaShare");
                        }
                        // A share key collision clears Id; continue goes to the while test, which
                        // sees null and tries again with a new key.
                        if (sqlError.Message.Contains("PK_MediaShares"))
                        {
                            mediaShare.Id = null;
                            if (maxRetries < 20)
                            {
                                maxRetries += 1;
                            }
                            continue;
                        }
                        throw;
                    }
                } while (mediaShare.Id == null);
            }

            // Notifications are sent only after the context is disposed and the save has
            // succeeded.
            foreach (var itemId in affectedItemIds)
            {
                CacheEventHub.Instance.Notify(this, CacheEventType.ItemShareChanged, itemId);            
            }
            return affectedItemIds;
        }

        public virtual void Update(DbMediaShare mediaShare)
        {
            using (var context = CreateContext())
            {
                _innerUpdate(context, mediaShare);
            }
        }

        /// <summary>
        /// Gets the media share with the specified identifier.
        /// </summary>
        /// <param name="mediaShareId">The media share identifier.</param>
        /// <returns></returns>
        public virtual DbMediaShare Get(string mediaShareId)
        {
            using (var context = CreateContext())
            {
                // AsNoTracking returns detached entities, and a soft-deleted share gives null just
                // like a missing one.
                var share = context.MediaShares
                                   .AsNoTracking()
                                   .Include("Items")
                                   .FirstOrDefault(ms => ms.Id == mediaShareId && ms.Deleted == false);

                if (share == null)
                {
                    return null;
                }

                FilterDeletedItems(share);
                return share;
            }
        }

        /// <summary>
        /// Replaces Items with a new list without soft-deleted items; a null or empty list is left
        /// as it is.
        /// </summary>
        private static void FilterDeletedItems(DbMediaShare mediaShare)
        {
            if(mediaShare.Items == null || (mediaShare.Items.Count == 0))
            {
                return;
            }

            mediaShare.Items = mediaShare.Items.Where(i => !i.Deleted).ToList();
        }

        public virtual IEnumerable<DbMediaShare> Get(IEnumerable<string> mediaShareIds)
        {
            using (var context = CreateContext())
            {
                // Ids with no share, or with a soft-deleted share, are left out of the result
                // without error.
                var mediaShares = context.MediaShares
                                         .AsNoTracking()
                                         .Include("Items")
                                         .Where(ms => mediaShareIds.Contains(ms.Id) && ms.Deleted == false)
                                         .ToList();

                foreach(var s in mediaShares)
                {
                    FilterDeletedItems(s);
                }
                return mediaShares;
            }
        }

        /// <summary>
        /// Deletes a mediaShare and all items in the collection.
        /// Does not validate if user can read mediaShare. Operation can only be called to delete own mediaShares or from backoffice
        /// </summary>
        /// <param name="mediaShareId">The media share identifier.</param>
        public virtual void Delete(string mediaShareId)
        {
            if (string.IsNullOrEmpty(mediaShareId))
            {
                throw new ArgumentNullException(nameof(mediaShareId), "You have to supply the id of the MediaShare you want to delete.");
            }

            using (var context = CreateContext())
            {
                // The lookup does not filter on Deleted, so a share that is already soft-deleted
                // is marked again; only a missing row is logged and ignored.
                var mediaShare = context.MediaShares.Include(x => x.Items).FirstOrDefault(x => x.Id == mediaShareId);
                if (mediaShare == null)
                {
                    Log.Debug("MediaShare with id " + mediaShareId + " is already removed.");
                    return;
                }
                foreach (var msi in context.MediaShareItems.Where(x => x.MediaShareId == mediaShareId))
                    msi.Deleted = true;
                mediaShare.Deleted = true;
                // The flags are saved before the raw SQL because its subquery reads deleted=0 from
                // the database.
                TrySaveContextChanges(context);

                // The update covers the whole mediaitems table and clears bit 1 on each item that
                // no non-deleted share item still references.
                context.Database.ExecuteSqlCommand("UPDATE mediaitems SET state=state&~1 WHERE mediaitemid NOT IN(SELECT DISTINCT mediaitemid FROM mediashareitems WHERE deleted=0) AND state&1=1");
            }
        }

        public virtual List<int> CleanupShares()
        {
            Log.Debug("CleanUpDeletedShares");
            using (var context = CreateContext())
            {
                // Expired means not deleted, with an ExpiryDate at or before the current UTC time.
                var expiredShareIds = context.MediaShares.Include(x => x.Items).Where(x => !x.Deleted && x.ExpiryDate != null && x.ExpiryDate <= DateTime.UtcNow).Select(s=>s.Id).ToList();
                var mediaItemIds = new List<int>();
                foreach(var shareId in expiredShareIds)
                {
                    // Item ids are read before Delete; an item in several expired shares appears
                    // more than once in the result.
                    mediaItemIds.AddRange(context.MediaShareItems.Where(x => x.MediaShareId == shareId).Select(s=>s.MediaItemId));
                    Delete(shareId);
                }

                // Delete uses its own context and saves, so this query also sees the shares it has
                // just soft-deleted.
                foreach (var ms in context.MediaShares.Include(x => x.Items).Where(x => x.Deleted).ToList())
                {
                    foreach(var item in ms.Items.ToList())//because OneToManyCascadeDeleteConvention is not working in ef we need to delete items before share
                        context.MediaShareItems.Remove(item);
                    context.MediaShares.Remove(ms);
                }
                TrySaveContextChanges(context);
                return mediaItemIds;
            }
        }

        /// <summary>
        /// The catch order matters because DbUpdateConcurrencyException derives from
        /// DbUpdateException and would otherwise be caught as a general update failure.
        /// </summary>
        private void _innerUpdate(IVContext context, DbMediaShare mediaShare)
        {
            if (mediaShare.Items != null)
            {
                foreach (var item in mediaShare.Items)
                {
                    context.MarkDetachedObjectAsUnchanged(item);
                }
            }

            //Attach mediaShare to context if it not already is
            if (context.Entry(mediaShare).State == EntityState.Detached)
            {
                context.MediaShares.Attach(mediaShare);
            }
            context.MarkUnchangedObjectAsModified(mediaShare);

            try
            {
                context.SaveChanges();
            }
            catch (DbUpdateConcurrencyException ex)
            {
                throw new DatabaseConcurrencyException(ex.Message, ex);
            }
            catch (DbUpdateException ex)
            {
                throw new DatabaseUpdateException(ex.Message, ex);
            }
        }
    }
}
