/*
 * Entity Framework repository for media formats that soft-deletes rows by setting their Deleted
 * flag and leaves flagged rows out of most reads. Each query method opens its own context and
 * disposes it before returning, so the entities it returns are no longer attached to a context.
 * Store and Create stamp LastModified in UTC before handing the item to the base class, and
 * GetAll(modifiedSince) filters on that stamp. CleanUpDeletedContent uses raw SQL to physically
 * remove soft-deleted formats once nothing refers to them.
 */
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace QuasaRo.Core.DataAccess.Repositories
{
    class MediaFormatRepository : StoreRepositoryBase<DbMediaFormat>, IMediaFormatRepository
    {
        public virtual DbMediaFormat Find(DbMediaFormat format)
        {
            using (var ctx = CreateContext())
            {

                var query = ctx.MediaFormats.Where(x => x.TypeId == format.TypeId && x.Hash == format.Hash && x.SystemFormat == format.SystemFormat && x.Deleted == false);
                // An Id of zero or below skips this filter, so any live row with equal type, hash,
                // system flag and data can match.
                if (format.Id > 0)
                {
                    query = query.Where(x => x.Id == format.Id);
                }
                // The name only narrows the search for user formats; a system format matches
                // whatever its name is.
                if (format.Name != null && !format.SystemFormat)
                {
                    query = query.Where(x => String.Equals(x.Name, format.Name));
                }
                // The Data comparison runs in memory on the rows already loaded, and the first
                // match or null is returned.
                return query.ToList().FirstOrDefault(matchingFormat => matchingFormat.Data == format.Data);
            }
        }

        public virtual List<DbMediaFormat> GetAllUserMediaFormats()
        {
            using (var ctx = CreateContext())
            {
                return ctx.MediaFormats.AsNoTracking().Where(f => !f.Deleted && !f.SystemFormat).ToList();
            }
        }

        public override bool Delete(int id)
        {
            using (var ctx = CreateContext())
            {
                // Find also returns rows that are already flagged, so deleting an already-deleted
                // id still returns true.
                var item = ctx.Set<DbMediaFormat>().Find(id);
                if (item == null)
                {
                    return false;
                }
                item.Deleted = true;
                ctx.SaveChanges();
                return true;
            }
        }

        public override void DeleteAll()
        {
            using (var ctx = CreateContext())
            {
                // Every row, including ones already flagged, is loaded and flagged, then saved in
                // a single SaveChanges call.
                foreach (var item in ctx.MediaFormats)
                {
                    item.Deleted = true;
                }
                ctx.SaveChanges();
            }
        }

        /// <summary>
        /// Retrieves a media format by Id
        /// </summary>
        /// <param name="id">Id</param>
        /// <returns>The media format or null if a format with the given id was not found</returns>
        public override DbMediaFormat GetById(int id)
        {
            using (var ctx = CreateContext())
            {
                var item = ctx.Set<DbMediaFormat>().Find(id);
                // A flagged row is reported as not found, the same as a missing id.
                if (item == null || item.Deleted)
                {
                    return null;
                }
                return item;
            }
        }


        public override List<DbMediaFormat> GetAll()
        {
            using (var ctx = CreateContext())
            {
                return ctx.Set<DbMediaFormat>().Where(x => x.Deleted == false).ToList();
            }
        }

        public virtual List<DbMediaFormat> GetAll(DateTime? modifiedSince)
        {
            using (var ctx = CreateContext())
            {
                var query = ctx.Set<DbMediaFormat>().Where(x => x.Deleted == false);
                if (modifiedSince.HasValue)
                {
                    // The comparison is strict, so a row stamped exactly at modifiedSince is left
                    // out; with no value, every live row is returned.
                    query = query.Where(x => x.LastModified > modifiedSince.Value);
                }
                return query.ToList();
            }
        }

        public override void Store(DbMediaFormat item)
        {
            // The stamp is UTC, so callers of GetAll(modifiedSince) need to pass a UTC time for
            // the comparison to line up.
            item.LastModified = DateTime.UtcNow;
            base.Store(item);
        }

        public override void Create(DbMediaFormat item)
        {
            item.LastModified = DateTime.UtcNow;
            base.Create(item);
        }

        public virtual void CleanUpDeletedContent()
        {
            Log.Debug("CleanUpDeletedContent");
            using (var c = CreateContext())
            {
                // Flags content references that point at soft-deleted formats through
                // MediaConversionId, but only those that have no published reference.
                c.Database.ExecuteSqlCommand(
@"
UPDATE MediaContentReferences SET deleted=1
FROM MediaContentReferences mcr
LEFT OUTER JOIN PublishedMediaContentReferences pmcr ON mcr.MediaContentReferenceId = pmcr.MediaContentReferenceId
WHERE mcr.MediaConversionId in (SELECT id FROM mediaformats WHERE deleted=1)
AND mcr.Deleted=0
AND pmcr.PublishedMediaContentReferenceId IS NULL
");
				// Physically removes only soft-deleted formats that have no content reference row
				// at all, even a flagged one, and no share.
				c.Database.ExecuteSqlCommand(
@"
DELETE MediaFormats
FROM MediaFormats mf
LEFT OUTER JOIN MediaContentReferences mcr ON mf.Id=mcr.MediaConversionId
LEFT OUTER JOIN MediaShares ms on mf.Id=ms.MediaFormatId
WHERE
mf.Deleted=1 AND mcr.MediaContentReferenceId is null AND ms.Id is null");
            }
        }

        public virtual bool FormatHasMediaContentReferences(int formatId)
        {
            using (var ctx = CreateContext())
            {
                // Flagged references count too.
                return ctx.MediaContentReferences.Any(mcr => mcr.MediaFormatId == formatId);
            }
        }
        public virtual IList<DbMediaFormat> GetIndexableFormats()
        {
            using (var ctx = CreateContext())
            {
                // Returns every format whose Index flag is set, without checking Deleted.
                return ctx.MediaFormats.Where(m => m.Index).ToList();

            }
        }
    }
}
