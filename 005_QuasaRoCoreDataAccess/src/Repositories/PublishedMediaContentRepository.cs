/*
 * Stores and reads published media content references, which link a media content reference to a
 * publishing source under a random 20-character key and may point at another reference through
 * RedirectTo. It also manages the publishing sources themselves. Each method opens its own context
 * with CreateContext and disposes it before returning, so returned entities are detached from it.
 * Create reuses a live reference for the same content and source or inserts a new one, marks the
 * owning media item as published and raises a cache event. The read methods fill
 * PublishingSourceIdentifier from the joined source. Identifiers are normalized through
 * PublishingSourceUtil.UnifyIdentifier, which EnsurePublishingSource and
 * UnifyRegisteredPublishingSources both rely on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.License;
using QuasaRo.Common.Properties;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.License;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// All public members are virtual and build their own context, so one call never sees entities
    /// tracked by another call.
    /// </summary>
    internal class PublishedMediaContentRepository : IvRepositoryBase, IPublishedMediaContentRepository
    {

        /// <summary>Creates a publish2 reference for a specific media content reference</summary>
        /// <returns>true if a new record was created and false if it already existed</returns>
        public virtual bool Create(DbPublishedMediaContentReference reference)
        {
            // Create only accepts an unsaved reference: a non-empty id means the caller already
            // holds a stored record, and Update must be used instead.
            if(string.IsNullOrEmpty(reference.PublishedMediaContentReferenceId)==false)
                throw new ArgumentException(Resources.CannotCreatePublishedMediaContentReference, "reference");
            if (string.IsNullOrEmpty(reference.MediaContentReferenceId))
                throw new ArgumentException("Cannot create PublishedMediaContentReference if MediaContentReferenceId is missing.");
            // PublishingSourceId must be positive; 0, the default for an unset int, is rejected
            // along with negative values.
            if (reference.PublishingSourceId <= 0)
            {
                throw new ArgumentException("You must provide a PublishingSourceId",nameof(reference));
            }

            // This first context serves only the duplicate lookup and the merge, and it is
            // disposed before the insert path, which opens fresh contexts for each attempt.
            using (IVContext context = CreateContext())
            {
                // Only live references count as duplicates; a reference with RedirectTo set is
                // ignored, so a new one can be created alongside it for the same content and
                // source.
                DbPublishedMediaContentReference existingReference = context.PublishedMediaContentReferences
                    .FirstOrDefault(p => p.MediaContentReferenceId == reference.MediaContentReferenceId
                                         && p.PublishingSourceId == reference.PublishingSourceId
                                         && p.RedirectTo == null);

                if (existingReference != null)
                {
                    bool changesMade = false;

                    // A non-null Media from the caller replaces the stored value and forces a save
                    // even if it is unchanged; a null Media leaves the stored value alone.
                    if (reference.Media != null)
                    {
                        existingReference.Media = reference.Media;
                        changesMade = true;
                    }

                    //Check existence of publish details and update some optional fields.
                    var publishDetails = reference.PublishDetails;

                    // Each incoming detail is matched by Data against the existing reference's
                    // stored details. Unmatched ones are stamped with the existing id and the
                    // current UTC time, then added. For example, inputs "a" and "b" where "a" is
                    // stored give returnList = [stored a, new b], and only b is inserted.
                    if (publishDetails != null && publishDetails.Count > 0)
                    {
                        var returnList = new List<DbPublishDetails>();

                        foreach (var publishDetail in reference.PublishDetails)
                        {
                            var existing = context.PublishDetails
                                .FirstOrDefault(d =>
                                    d.PublishedMediaContentReferenceId ==
                                    existingReference.PublishedMediaContentReferenceId &&
                                    d.Data == publishDetail.Data);
                            if (existing == null)
                            {
                                publishDetail.PublishedMediaContentReferenceId =
                                    existingReference.PublishedMediaContentReferenceId;
                                publishDetail.Date = DateTime.UtcNow;

                                context.PublishDetails.Add(publishDetail);
                                changesMade = true;
                                existing = publishDetail;
                            }

                            returnList.Add(existing);
                        }
                        // The caller's PublishDetails is replaced by the persisted or newly added
                        // rows, in input order.
                        reference.PublishDetails = returnList;

                    }

                    // SaveChanges runs only if Media was supplied or a detail was added.
                    if (changesMade)
                    {
                        context.SaveChanges();
                    }


                    // Copying Media and the id back makes the caller's object describe the stored
                    // record; false tells the caller that nothing new was created.
                    reference.Media = existingReference.Media;
                    reference.PublishedMediaContentReferenceId = existingReference.PublishedMediaContentReferenceId;
                    return false;
                }
            }

            // Stays 0 unless this call set the ReadyForUse flag; it decides the cache
            // notification.
            int versionMediaItemIdToSetState = 0;
            // Stays false unless an insert attempt saved successfully.
            bool created = false;

            // There are at most three attempts. Each one draws a new random key and uses a new
            // context, so an entity from a failed insert is not carried over. If all three hit a
            // key collision, the loop ends without throwing.
            int ntries = 3;
            while (ntries-- > 0)
            {
                try
                {
                    using (IVContext context = CreateContext())
                    {
                        // A new key is drawn on every attempt, so a retry after a primary-key
                        // collision uses a different id.
                        SetUniqueUrlKey(reference);

                        context.MarkDetachedObjectAsUnchanged(reference.MediaContentReference);
                        context.PublishedMediaContentReferences.Add(reference);

                        // Finds the media item that owns the referenced content's version; Single
                        // throws if that version or item is missing.
                        var versionMediaItem = context.MediaVersions.Where(mv => mv.Id == reference.MediaContentReference.VersionId).Join(context.MediaItems, mv => mv.MediaItemId, mi => mi.MediaItemId, (mv, mi) => mi).Single();

                        // The flag is set only if it is absent, and the item id is then remembered
                        // so the cache is told about the state change. If the flag is already set,
                        // the id stays 0 and no event is raised.
                        if (!versionMediaItem.State.HasFlag(AssetStates.MediaPublished))
                        {
                            versionMediaItem.State |= AssetStates.MediaPublished;
                            versionMediaItemIdToSetState = versionMediaItem.MediaItemId;
                        }

                        // One save writes both the new reference and the media item's state
                        // change.
                        TrySaveContextChanges(context);
                        // Set only after the save returns, so an exception in the save skips it.
                        created = true;

                        break;
                    }
                }
                catch (DbUpdateException ex)
                {
                    // Only a constraint violation whose message names the primary key
                    // PK_PublishedMediaContentReference is treated as a key collision worth
                    // retrying.
                    var sqlEx = ex.FindSqlError(SqlServerErrorNumbers.ConstraintViolation);
                    if (sqlEx != null && sqlEx.Message != null && sqlEx.Message.Contains("PK_PublishedMediaContentReference"))
                    {
                        continue;
                    }
                    // Any other update failure, such as a different constraint, propagates to the
                    // caller unchanged.
                    throw;
                }
            }

            // A zero id means no state change was recorded, so the insert outcome is returned as
            // is.
            if (versionMediaItemIdToSetState<= 0)
                return created;

            // Tells cache listeners that the media item's asset state changed, passing the media
            // item id rather than the version id.
            CacheEventHub.Instance.Notify(this, CacheEventType.VersionAssetStateUpdated, versionMediaItemIdToSetState);
            return true;
        }

        /// <summary>
        /// Overwrites the stored Media with the caller's value, even a null one, and adds any
        /// publish details not already stored under that reference. Existing details are never
        /// removed.
        /// </summary>
        public virtual void Update(DbPublishedMediaContentReference reference)
        {
            if (reference == null)
            {
                throw new ArgumentNullException("reference");
            }
            if (string.IsNullOrEmpty(reference.PublishedMediaContentReferenceId))
            {
                throw new ArgumentException("Cannot store a reference without an publishedMediaContentReferenceId, Use Create if you need to create a new one.");
            }

            using (IVContext context = CreateContext())
            {
                // Find looks up by primary key and returns null for an unknown id, which is turned
                // into an exception below.
                DbPublishedMediaContentReference persistedReference = context.PublishedMediaContentReferences.Find(reference.PublishedMediaContentReferenceId);
                if (persistedReference == null)
                {
                    throw new QuasaRoCoreException("Cannot update PublishedMediaContentReference with id " + reference.PublishedMediaContentReferenceId + ". Item does not exist.");
                }
                persistedReference.Media = reference.Media;

                if (reference.PublishDetails != null && reference.PublishDetails.Count > 0)
                {
                    foreach (var publishDetail in reference.PublishDetails)
                    {
                        // Each detail is bound to this reference, whatever id it carried before.
                        publishDetail.PublishedMediaContentReferenceId = reference.PublishedMediaContentReferenceId;

                        // The duplicate check runs as a database query, so it matches on Data
                        // against rows already saved.
                        if (context.PublishDetails.Count(pd =>
                                pd.PublishedMediaContentReferenceId == publishDetail.PublishedMediaContentReferenceId &&
                                pd.Data == publishDetail.Data) == 0)
                        {
                            context.PublishDetails.Add(publishDetail);
                        }
                    }
                }

                TrySaveContextChanges(context);
            }
        }

        /// <summary>
        /// Marked obsolete with error set to true, so direct calls fail to compile; if the method
        /// is reached anyway, it throws.
        /// </summary>
        [System.Obsolete("Use DbPublishedMediaContentReference GetPublishedMediaContentReference(string, CorePublishInfo) instead",true)]
        public virtual DbPublishedMediaContentReference GetPublishedMediaContentReference(string mediaContentReferenceId, PublishInfo publishInfo)
        {
            throw new QuasaRoCoreException("Method DbPublishedMediaContentReference GetPublishedMediaContentReference(string, PublishInfo) is obsoleted");
        }
        /// <summary>
        /// Returns the first live reference for the content and source whose content and content
        /// version are not deleted, or null. When a details string is given, that detail is
        /// attached to the result and created if missing.
        /// </summary>
        public virtual DbPublishedMediaContentReference GetPublishedMediaContentReference(string mediaContentReferenceId, CorePublishInfo publishInfo)
        {
            using (var context = CreateContext())
            {
                var query = context.PublishedMediaContentReferences
                    .Include(nameof(DbPublishedMediaContentReference.MediaContentReference))
                    .Include(nameof(DbPublishedMediaContentReference.PublishingSource))
                    .Where(p => p.MediaContentReferenceId == mediaContentReferenceId
                                    && p.PublishingSourceId == publishInfo.PublishingSourceId
                                    && p.MediaContentReference.Deleted == false
                                    && p.MediaContentReference.MediaVersion.Deleted == false
                                    && p.RedirectTo == null)
                    .AsNoTracking();
                // Without details, the reference is projected together with its navigations and
                // they are assigned back by hand, because EF6 ignores Include once a query ends in
                // a projection.
                if (publishInfo.PublishDetails == null)
                {
                    var firstRef = query.Select(r => new
                    {
                        r,
                        r.MediaContentReference,
                        r.PublishingSource
                    }).FirstOrDefault();
                    if (firstRef == null)
                        return null;
                    var result = firstRef.r;
                    result.PublishingSource= firstRef.PublishingSource;
                    // PublishingSourceIdentifier is a copy of the source's Identifier that callers
                    // read directly.
                    result.PublishingSourceIdentifier= firstRef.PublishingSource.Identifier;
                    result.MediaContentReference= firstRef.MediaContentReference;
                    return result;
                }
                else
                {
                    // GroupJoin acts as a left join: d is the first detail of the reference with
                    // the requested Data, or null if there is none.
                    var result = query.GroupJoin(
                        context.PublishDetails.Where(d => d.Data == publishInfo.PublishDetails),
                        r => r.PublishedMediaContentReferenceId,
                        d => d.PublishedMediaContentReferenceId,
                        (r, d) => new
                        {
                            r,
                            r.MediaContentReference,
                            d = d.FirstOrDefault(),
                            r.PublishingSource
                        }
                        ).FirstOrDefault();
                    if (result == null)
                        return null;
                    var firstReference = result.r;
                    var publishDetail = result.d;
                    // This read path writes: a missing detail is created with the current UTC time
                    // and saved right away.
                    if (publishDetail == null)
                    {
                        publishDetail = new DbPublishDetails()
                        {
                            Data = publishInfo.PublishDetails,
                            Date = DateTime.UtcNow,
                            PublishedMediaContentReferenceId = firstReference.PublishedMediaContentReferenceId
                        };
                        context.PublishDetails.Add(publishDetail);
                        context.SaveChanges();
                    }
                    firstReference.PublishingSource = result.PublishingSource;
                    firstReference.PublishingSourceIdentifier = result.PublishingSource.Identifier;
                    firstReference.MediaContentReference= result.MediaContentReference;
                    // PublishDetails holds only the requested detail, not every detail of the
                    // reference.
                    firstReference.PublishDetails = new List<DbPublishDetails> {publishDetail};
                    return firstReference;
                }
            }
        }

        /// <summary>
        /// Returns every reference, redirected ones included, whose content uses the given format
        /// and whose content and version are not deleted.
        /// </summary>
        public virtual IList<DbPublishedMediaContentReference> GetPublishedMediaContentReferenceForFormat(int mediaConversionFormatId)
        {
            using (var context = CreateContext())
            {
                var publishedReferences = context.PublishedMediaContentReferences
                    .Join(context.PublishingSources,
                        r => r.PublishingSourceId,
                        s => s.PublishingSourceId,
                        (r, s) => new { r, s })
                    .Where(h => h.r.MediaContentReference.MediaFormatId == mediaConversionFormatId
                                && h.r.MediaContentReference.Deleted == false
                                && h.r.MediaContentReference.MediaVersion.Deleted == false);

                // The query runs twice: once in the foreach and again in ToList. This context
                // tracks entities, so the second run returns the same instances and keeps the
                // identifiers set in the loop.
                var result = publishedReferences.Select(h => new { r = h.r, s = h.s });

                foreach (var item in result)
                {
                    item.r.PublishingSourceIdentifier = item.s.Identifier;
                }

                return result
                    .Select(r => r.r)
                    .ToList();
            }
        }
        /// <summary>
        /// Loads one reference by id with its content, version, media item and source, or returns
        /// null when it is missing or its media item is deleted.
        /// </summary>
        public virtual DbPublishedMediaContentReference GetPublishedMediaContentReference(string publishedMediaContentReferenceId)
        {
            using (var context = CreateContext())
            {
                var reference = context.PublishedMediaContentReferences
                    .Include(nameof(DbPublishedMediaContentReference.MediaContentReference))
                    .Include(nameof(DbPublishedMediaContentReference.PublishingSource))
                    .Include("MediaContentReference.MediaVersion")
                    .Include("MediaContentReference.MediaVersion.MediaItem")
                    
                    .SingleOrDefault(x => x.PublishedMediaContentReferenceId == publishedMediaContentReferenceId);
                if (reference == null)
                {
                    return null;
                }
                //As we are not very interested on the state of the media version itself, just check the media item.
                if (reference.MediaContentReference.MediaVersion.MediaItem.Deleted)
                {
                    return null;
                }
                // Deleted content or a deleted version hides only live references; a redirected
                // reference is still returned in that case.
                if (reference.RedirectTo == null)
                {
                    if (reference.MediaContentReference.Deleted || reference.MediaContentReference.MediaVersion.Deleted)
                    {
                        return null;
                    }
                }
                reference.PublishingSourceIdentifier = reference.PublishingSource.Identifier;
                return reference;
            }
        }

        /// <summary>
        /// Groups references by version id. Every requested id becomes a key, with an empty list
        /// when it has no references. The flags add redirected references and publish details.
        /// </summary>
        public virtual IDictionary<int, IList<DbPublishedMediaContentReference>> GetPublishedMediaContentReferenceDictionary(IEnumerable<int> versionIdList, bool includePublishDetails, bool includeRedirectedReferences)
        {
            using (var context = CreateContext())
            {

                var q = context.PublishedMediaContentReferences
                    .AsNoTracking()
                    .Where(p => versionIdList.Contains(p.MediaContentReference.VersionId));

                if (!includeRedirectedReferences)
                {
                    q = q.Where(p => p.RedirectTo == null);
                }

                q = q.Include(p => p.MediaContentReference)
                    .Include(p => p.PublishingSource);

                IDictionary<int, IList<DbPublishedMediaContentReference>> dict = new Dictionary<int, IList<DbPublishedMediaContentReference>>();

                if (includePublishDetails)
                    q = q.Include(p => p.PublishDetails);

                var r = q
                    .ToList();

                // Keys are added with Dictionary.Add, so a version id repeated in versionIdList
                // throws ArgumentException.
                versionIdList.ToList().ForEach(v => dict.Add(v, new List<DbPublishedMediaContentReference>()));
                // The Where above limits results to requested versions, so the indexer always
                // finds the key.
                r.ForEach(pmcr => dict[pmcr.MediaContentReference.VersionId].Add(pmcr));

                // Details recorded on references that redirect to a loaded reference are appended
                // to that loaded reference. For example, if B.RedirectTo is A's id and B has
                // detail d1, then A.PublishDetails gains d1.
                if (includePublishDetails)
                {
                    var publicReferenceList = r.Select(p => p.PublishedMediaContentReferenceId).ToList();

                    var redirectedPublicReferences = context.PublishedMediaContentReferences
                        .Where(p => publicReferenceList.Contains(p.RedirectTo))
                        .Include(p => p.PublishDetails)
                        .Include(p => p.MediaContentReference)
                        .AsNoTracking()
                        .ToList()
                        .Where(r => r.PublishDetails.Any());

                    foreach (var redirectedPublicReference in redirectedPublicReferences)
                    {
                        if (redirectedPublicReference.PublishDetails?.Any() ?? false)
                        {
                            // publicReferenceList was built from r, so each RedirectTo here
                            // matches exactly one loaded reference.
                            var originalReference = r.Single(p => p.PublishedMediaContentReferenceId == redirectedPublicReference.RedirectTo);
                            if (originalReference.PublishDetails == null)
                            {
                                originalReference.PublishDetails = new List<DbPublishDetails>();
                            }
                            foreach (var publishDetail in redirectedPublicReference.PublishDetails)
                            {
                                originalReference.PublishDetails.Add(publishDetail);
                            }
                        }
                    }
                }

                // Assign PublishingSourceIdentifer
                foreach (var list in dict.Values.Select(l => l.ToList()))
                {
                    // ToList copies only the lists; the elements are the same objects stored in
                    // the dictionary, so the assignment reaches them.
                    list.ForEach(p => p.PublishingSourceIdentifier = p.PublishingSource.Identifier);
                }

                return dict;
            }
        }


        /// <summary>
        /// Same rules as the dictionary overload, for a single version, returned as a flat list.
        /// </summary>
        public virtual IList<DbPublishedMediaContentReference> GetPublishedMediaContentReference(int versionId, bool includePublishDetails, bool includeRedirectedReferences)
        {
            using (var context = CreateContext())
            {
                var query = context.PublishedMediaContentReferences
                    .AsNoTracking()
                    .Where(p => p.MediaContentReference.VersionId == versionId);

                if (!includeRedirectedReferences)
                {
                    query = query.Where(p => p.RedirectTo == null);
                }

                query = query.Include(p => p.MediaContentReference)
                    .Include(p => p.PublishingSource);


                List<DbPublishedMediaContentReference> r;

                // Details are loaded, and redirected details folded in, only when
                // includePublishDetails is true.
                if (!includePublishDetails)
                {
                    r = query.ToList();
                }
                else
                {
                    r = query
                        .Include(p => p.PublishDetails)
                        .ToList();

                    var publicReferenceList = r.Select(p => p.PublishedMediaContentReferenceId).ToList();

                    var redirectedPublicReferences = context.PublishedMediaContentReferences
                        .Where(p => publicReferenceList.Contains(p.RedirectTo))
                        .Include(p => p.PublishDetails)
                        .Include(p => p.MediaContentReference)
                        .AsNoTracking()
                        .ToList()
                        .Where(r => r.PublishDetails.Any());

                    // Folds in the details of references that redirect to one in r, as the
                    // dictionary overload does.
                    foreach (var redirectedPublicReference in redirectedPublicReferences)
                    {
                        if (redirectedPublicReference.PublishDetails?.Any() ?? false)
                        {
                            var originalReference = r.Single(p => p.PublishedMediaContentReferenceId == redirectedPublicReference.RedirectTo);
                            if (originalReference.PublishDetails == null)
                            {
                                originalReference.PublishDetails = new List<DbPublishDetails>();
                            }
                            foreach (var publishDetail in redirectedPublicReference.PublishDetails)
                            {
                                originalReference.PublishDetails.Add(publishDetail);
                            }
                        }
                    }
                }

                // Assign PublishingSourceIdentifer
                r.ForEach(p => p.PublishingSourceIdentifier = p.PublishingSource.Identifier);

                return r;
            }
        }
        /// <summary>
        /// Points one reference at another by storing redirectToId. Only the source must exist; the
        /// target id is stored without a lookup.
        /// </summary>
        public virtual void RedirectTo(string redirectFromId, string redirectToId)
        {
            // Self-redirects are rejected in a case-insensitive comparison, so ids differing only
            // in letter case also count as the same.
            if(string.Equals(redirectFromId,redirectToId,StringComparison.CurrentCultureIgnoreCase))
            {
                throw new ArgumentException("Redirect to self is not allowed", nameof(redirectToId));
            }
            using (var context = CreateContext())
            {
                var from = context.PublishedMediaContentReferences.Find(redirectFromId);
                if (from == null)
                {
                    throw new ArgumentException("Cannot find publishedMediaContentReference with the supplied id",
                        nameof(redirectFromId));
                }

                from.RedirectTo = redirectToId;
                context.SaveChanges();
            }
        }
        /// <summary>
        /// Returns the references of the same media item except live ones on the given version:
        /// that is, references on other versions plus redirected references on this version. Single
        /// throws if versionId is unknown.
        /// </summary>
        public virtual IList<DbPublishedMediaContentReference> GetForOldVersions(int versionId)
        {
            using (var context = CreateContext())
            {
                // Only MediaItemId is needed from the version, to widen the search to all of that
                // item's versions.
                var dbMediaVersion = context.MediaVersions.AsNoTracking().Single(v => v.Id == versionId);

                return context.PublishedMediaContentReferences.AsNoTracking()
                    .Include(p => p.MediaContentReference)
                    .Include(p => p.PublishingSource)
                    .Where(p => p.MediaContentReference.MediaVersion.MediaItemId == dbMediaVersion.MediaItemId
                                && (p.MediaContentReference.VersionId != versionId || p.RedirectTo != null))
                    .ToList();
            }
        }
        /// <summary>
        /// Row shape for the raw SQL below; property names match its column names and the Count
        /// alias.
        /// </summary>
        public class PublishingSourceUsage
        {
            public int PublishingSourceId { get; set; }

            public string Identifier { get; set; }

            public int Count { get; set; }
        }
        /// <summary>
        /// Merges publishing sources whose identifiers normalize to the same value into one source,
        /// moves their references to it, deletes the rest and stores the normalized identifier.
        /// </summary>
        public virtual void UnifyRegisteredPublishingSources()
        {
            using (var context = CreateContext())
            {
                // Timeout of 300 seconds, because the batched updates below can be long.
                context.Database.CommandTimeout = 300;

                // The LEFT JOIN keeps sources with no references, at a count of 0. Rows are
                // grouped by normalized identifier into a list of (source id, reference count)
                // pairs.
                var publishingSourcesDictionary = context.Database.SqlQuery<PublishingSourceUsage>(@"
SELECT ps.PublishingSourceId,ps.Identifier,COUNT(p.PublishedMediaContentReferenceId) AS 'Count'
  FROM PublishingSources ps
  LEFT OUTER JOIN PublishedMediaContentReferences p ON ps.PublishingSourceId=p.PublishingSourceId
  GROUP BY ps.PublishingSourceId,ps.Identifier").ToList().GroupBy(u => PublishingSourceUtil.UnifyIdentifier(u.Identifier)).ToDictionary(g => g.Key, u => u.Select(i => new Tuple<int, int>(i.PublishingSourceId, i.Count)).ToList());
                foreach (var unifiedIdentifier in publishingSourcesDictionary.Keys)
                {

                    var list = publishingSourcesDictionary[unifiedIdentifier];
                    Log.Debug($"Checking unified publishing identifier {unifiedIdentifier} with {list.Count} entries");
                    // A group built by GroupBy has at least one member, so this guard should not
                    // trigger.
                    if (list.Count == 0)
                    {
                        throw new QuasaRoCoreException($"List for unique identifier {unifiedIdentifier} should not contain 0 elements");
                    }

                    // The most-referenced source becomes the target, so the fewest rows move. For
                    // example, counts 10 and 3 for one identifier move 3 rows.
                    list = list.OrderByDescending(i => i.Item2).ToList();

                    // Assume first is the most used
                    var (targetPublishingSourceid, countTobeRemapped) = list[0];
                    var targetPublishingSource = context.PublishingSources.Find(targetPublishingSourceid);
                    if (targetPublishingSource == null)
                    {
                        throw new QuasaRoCoreException($"PublishingSource with id {targetPublishingSourceid} was not found.");
                    }
                    if (list.Count > 1)
                    {
                        for (var i = 1; i < list.Count; i++)
                        {
                            var (candidateSourceId, tobeRemapCount) = list[i];
                            Log.Debug($"Remapping {tobeRemapCount} items from Publishing Source {candidateSourceId} to Publishing Source {targetPublishingSourceid}");

                            // Updates run in batches of 5000 until a batch changes no rows, which
                            // keeps each statement small. They run as direct SQL, outside the
                            // change tracker.
                            while (true)
                            {
                                var records = context.Database.ExecuteSqlCommand("UPDATE TOP (5000) PublishedMediaContentReferences SET PublishingSourceId=@targetSourceId where PublishingSourceId=@sourceId",
                                    new SqlParameter("@sourceId", candidateSourceId),
                                    new SqlParameter("@targetSourceId", targetPublishingSourceid));
                                if (records == 0)
                                    break;
                                Log.Debug($"Remapped {records} posts");
                            }

                            var candidateSource = context.PublishingSources.Find(candidateSourceId);
                            if (candidateSource == null)
                                throw new QuasaRoCoreException($"Cannot find publishing source with id {candidateSourceId}");


                            Log.Debug($"Removing old identifier {candidateSourceId} {candidateSource.Identifier}");

                            // A source is removed only after all its references have moved to the
                            // target, and each removal is saved on its own.
                            context.PublishingSources.Remove(candidateSource);

                            context.SaveChanges();
                        }
                    }

                    // The surviving source takes the normalized identifier if it is stored in a
                    // different form.
                    if (targetPublishingSource.Identifier != unifiedIdentifier)
                    {
                        Log.Debug($"Updating PublishingSource identifier {targetPublishingSourceid} with {countTobeRemapped} items from {targetPublishingSource.Identifier} to {unifiedIdentifier}");
                        targetPublishingSource.Identifier = unifiedIdentifier;
                        context.SaveChanges();
                    }
                    else
                    {
                        Log.Debug($"PublishingSource identifier {targetPublishingSourceid} with {countTobeRemapped} items has already a correct identifier {targetPublishingSource.Identifier}");
                    }

                }


            }
        }

        /// <summary>
        /// Ensures that a publishing source with the specified identifier exist.
        /// </summary>
        /// <returns>The id of the publishingsource if the identifier already exist then the "old" id is still used</returns>
        public virtual int EnsurePublishingSource(string publishingSourceIdentifier)
        {
            // Returns the id of the source whose identifier normalizes to the given one, creating
            // it if needed. A license check is applied only to new identifiers that need a
            // license.
            if (string.IsNullOrEmpty(publishingSourceIdentifier))
                throw new ArgumentException("publishingSourceIdentifier");
            publishingSourceIdentifier = PublishingSourceUtil.UnifyIdentifier(publishingSourceIdentifier);
            try
            {
                using (IVContext context = CreateContext())
                {
                    // Exact match against the normalized identifier.
                    var source = context.PublishingSources.SingleOrDefault(x => x.Identifier == publishingSourceIdentifier);
                    if (source != null)
                        return source.PublishingSourceId;


                    // Fallback that loads every source and compares normalized forms, catching
                    // rows stored before normalization.
                    var duplicates =
                        context.PublishingSources.ToList().FirstOrDefault(p =>
                            string.Equals(publishingSourceIdentifier, PublishingSourceUtil.UnifyIdentifier(p.Identifier)));
                    if (duplicates != null)
                    {
                        return duplicates.PublishingSourceId;
                    }
                    //Fail if it is a new inactive publishing source (aka not in the free list).

                    if (PublishingSourceUtil.IdentifierNeedsLicense(publishingSourceIdentifier))
                    {
                        // Counts existing sources that need a license and validates that count
                        // plus the one about to be added.
                        var count =
                            PublishingSourceUtil.CountNoOfIdentifiersThatNeedsLicense(
                                context.PublishingSources.Select(p => p.Identifier));



                        ILicenseManager licenseManager = IVObjectFactory.GetInstance<ILicenseManager>();
                        licenseManager.ValidateNoOfPublishingSites(count + 1);
                    }
                    source = new DbPublishingSource
                    {
                        Identifier = publishingSourceIdentifier
                    };

                    context.PublishingSources.Add(source);

                    TrySaveContextChanges(context);

                    // The new id becomes available once the save has assigned it.
                    return source.PublishingSourceId;
                }
            }
            catch (LicenseException ex)
            {
                // Any LicenseException from the block is rethrown with the identifier in its
                // message and the original as inner exception.
                throw new LicenseException("Cannot ensure publishing source identifier '" + publishingSourceIdentifier + "'", ex);
            }
        }
        /// <summary>
        /// Draws 20 characters from 36 lowercase letters and digits; Create retries if a generated
        /// key collides with an existing one.
        /// </summary>
        internal virtual void SetUniqueUrlKey(DbPublishedMediaContentReference reference)
        {
            reference.PublishedMediaContentReferenceId = RandomUtil.GetRandomString(20, 0, "abcdefghijklmnopqrstuvwxyz0123456789");
        }
        /// <summary>Gets all publishing sources</summary>
        public virtual IList<DbPublishingSource> GetPublishingSources()
        {
            // ToList materializes all sources before the context is disposed.
            using (IVContext context = CreateContext())
            {
                return context.PublishingSources.ToList();
            }
        }
    }

}
