/*
 * Looks up media items for a query, searching by media version or by media item, then optionally
 * fills in each version's list of other versions that share its content hash. When no sort order
 * is set and item or version IDs are given, paging is taken off the query. That paging is applied
 * after the results are rearranged into the order of the requested IDs, so Skip and Take count
 * positions in that order.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess.Entities;
using QuasaRo.Core.Util;
using System.Collections.Generic;
using System.Linq;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal partial class MediaItemRepository : IvRepositoryBase, IMediaItemRepository
    {
        private IMetadataDefinitionCache _metadataDefinitionCache = null;
        /// <summary>
        /// Resolved from the object factory on first read, then reused for the life of this
        /// repository instance.
        /// </summary>
        private IMetadataDefinitionCache MetadataDefinitionCache
        {
            get
            {
                if (_metadataDefinitionCache == null)
                    _metadataDefinitionCache = IVObjectFactory.GetInstance<IMetadataDefinitionCache>();

                return _metadataDefinitionCache;
            }
        }

        #region IMediaItemRepository Members

        public virtual IList<DbMediaItem> Find(FindDbMediaItemQuery query)
        {
            using (var context = CreateContext())
            {
                var searchByVersions = query.SortOrder == MediaItemSortOrders.None && query.VersionId != null && query.VersionId.Count > 0;
                var searchByItem = query.SortOrder == MediaItemSortOrders.None && query.MediaItemId != null && query.MediaItemId.Count > 0;

                int deferredSkip = 0, deferredTake = 0;
                // Skip and Take are zeroed on the caller's own query object, so the caller sees
                // them as 0 after this call.
                if (searchByItem || searchByVersions)
                {
                    // If the custom paging is performed, move the paging parameters to the deferredSkip and deferredTake, and
                    // perform the paging after the media versions are converted to media items.
                    if (query.Skip > 0)
                    {
                        deferredSkip = query.Skip;
                        query.Skip = 0;
                    }

                    if (query.Take > 0)
                    {
                        deferredTake = query.Take;
                        query.Take = 0;
                    }
                }

                List<DbMediaItem> res;
                // The && binds tighter than ||, so the version search runs when version IDs are
                // given or when any filter other than Unused is set.
                if (query.VersionId != null && query.VersionId.Count > 0 || query.VersionFilter != VersionFilter.Unused)
                    res = SearchByMediaVersion(query, context);
                else
                    res = SearchByMediaItem(query, context);

                // Return the items in the requested order and apply the deferred paging.
                if ((res.Count > 1 || deferredSkip > 0) && (searchByItem || searchByVersions))
                {
                    // Join walks the ID list in order, so results follow it: ids [7,3] over
                    // results {3,7} give [7,3], and a deferred skip of 1 leaves [3]; unmatched IDs
                    // drop out, repeated IDs repeat.
                    var resSorted = searchByItem ?
                        query.MediaItemId.Join(res, (i) => i, (o) => o.MediaItemId, (i, o) => o)
                        : query.VersionId.Join(res, (i) => i, (o) => o.MediaVersion.Id, (i, o) => o);
                    if (deferredSkip > 0) resSorted = resSorted.Skip(deferredSkip);
                    if (deferredTake > 0) resSorted = resSorted.Take(deferredTake);
                    res = resSorted.ToList();
                }

                if (query.PopulateDuplicateVersionId)
                {
                    foreach (var version in res.Select(i => i.MediaVersion).Where(v => v != null))
                    {
                        var contentHashId = version.ContentHashId;
                        var versionId = version.Id;
                        // A null hash gives an empty list without querying; otherwise each version
                        // costs one database query and excludes itself.
                        version.DuplicateVersionId = contentHashId == null
                            ? new List<int>()
                            : context.MediaVersions.Where(v => v.ContentHashId == contentHashId && v.Id != versionId).Select(v => v.Id).ToList();
                    }
                }

                return res;
            }
        }

        #endregion
    }
}
