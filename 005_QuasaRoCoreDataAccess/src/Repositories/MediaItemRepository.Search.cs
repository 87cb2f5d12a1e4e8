/*
 * Builds Entity Framework search queries over media items, either one row per media version or one
 * row per media item. Each query first requires at least one scoping filter, then adds filters for
 * ids, state, vaults, collections, agreements, consent data, published flag, free text and
 * categories, and finally sorting and paging. SearchCount and SearchByMediaVersion both use the
 * version query: SearchCount counts it without paging, and SearchByMediaVersion runs it with
 * paging and turns each version into its own media item copy. SearchByMediaItem uses the item
 * query, which rejects version ids and only allows the Current version filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess.Entities;

namespace QuasaRo.Core.DataAccess.Repositories {
    internal partial class MediaItemRepository {

        /// <summary>
        /// Counts every match of the search, ignoring Skip and Take, so the total covers all pages.
        /// </summary>
        public virtual int SearchCount(FindDbMediaItemQueryBase args) {
            // The context is disposed when Count returns, so the count is the only database round
            // trip here; the false argument skips Skip and Take.
            using (var context = this.CreateContext())
                return CreateSearchQuery(context, args, false).Count();
        }

        /// <summary>
        /// Runs the version search and returns each version's media item with MediaVersion set to
        /// that version, so an item appears once per matching version.
        /// </summary>
        private List<DbMediaItem> SearchByMediaVersion(FindDbMediaItemQuery query, IVContext context) {
            // Running ToList here loads the versions together with their included MediaItem before
            // the projection below, which works on objects in memory.
            var versions = CreateSearchQuery(context, query).ToList();
            return versions.Select(v => {
                // A copy per version, because versions of one item share one tracked item.
                var item = v.MediaItem.ShallowCopy();
                // The copy takes the vault and the collections of the tracked item, so every copy
                // made from one item refers to the same collection instances.
                item.Vault = v.MediaItem.Vault;
                item.Categories = v.MediaItem.Categories;
                item.MediaShareItems = v.MediaItem.MediaShareItems;
                item.Agreements = v.MediaItem.Agreements;
                // Setting MediaVersion last ties each copy to the version that matched, even when
                // that version is not the item's current one.
                item.MediaVersion = v;
                return item;
            }).ToList();
        }

        /// <summary>
        /// Runs the media item search; the current version is loaded with each item.
        /// </summary>
        private List<DbMediaItem> SearchByMediaItem(FindDbMediaItemQuery query, IVContext context) {
            // The item query already includes MediaVersion, so each returned item carries its
            // current version.
            return CreateSearchQueryByMediaItem(context, query).ToList();
        }

        private IQueryable<DbMediaItem> CreateSearchQueryByMediaItem(IVContext context, FindDbMediaItemQueryBase args) {
            // The string include loads the MediaVersion navigation, which the filters below also
            // use for state, name, metadata and creator.
            IQueryable<DbMediaItem> queryable = context.MediaItems.Include("MediaVersion");
            if (args.PopulateCategories) {
                queryable = queryable.Include(m => m.Categories);
            }
            if (args.PopulateShared) {
                queryable = queryable.Include(m => m.MediaShareItems);
            }
            if (args.PopulateAgreements) {
                queryable = queryable.Include(m => m.Agreements);
            }
            // Items whose current version is deleted are dropped, even when the item itself is not
            // deleted.
            queryable = queryable.Where(m => !m.Deleted && !m.MediaVersion.Deleted);

            // test argument state
            if (args.VersionId != null && args.VersionId.Count > 0)
                throw new ArgumentException("CreateSearchQueryByMediaItem does not support querying by version id");

            // A search needs one scoping filter. A search string, category ids or a state alone
            // fail here with an ArgumentException.
            if ((args.MediaItemId == null || args.MediaItemId.Count == 0) &&
                (args.VaultsToSearch == null || args.VaultsToSearch.Length == 0) &&
                (args.CollectionId == null || args.CollectionId.Count == 0) &&
                (args.AgreementId == null || args.AgreementId.Count == 0) &&
                (args.ConsentUserId == null || args.ConsentUserId.Count == 0) &&
                (args.ConsentUserAgreements == null || args.ConsentUserAgreements.Count == 0) &&
                !args.WithConsentUserAgreement.HasValue)
                throw new ArgumentException("You have to supply at least one Vault id or Collection id or Agreement Id or Consent user id or consent user agreement or WithConsentUserAgreement to search", "args");

            // build query
            if (args.MediaItemId != null && args.MediaItemId.Count > 0)
                queryable = queryable.Where(m => args.MediaItemId.Contains(m.MediaItemId));
            else if (args.MediaItemState != MediaItemStates.All)
                queryable = queryable.Where(m => m.MediaVersion.State == args.MediaItemState);

            // Any other VersionFilter value throws here, because this query only follows each
            // item's MediaVersion navigation.
            if (args.VersionFilter != VersionFilter.Current) throw new ArgumentException("Cannot Filter on other than Current version");

            // An item with no vault counts as vault 0, so it matches only when 0 is among the
            // vaults searched.
            if (args.VaultsToSearch != null && args.VaultsToSearch.Length > 0)
                queryable = queryable.Where(m => args.VaultsToSearch.Contains((m.VaultId ?? 0)));
            if (args.CollectionId != null && args.CollectionId.Count > 0) {
                // The collection lookup stays an IQueryable, so it becomes a subquery of the main
                // SQL instead of a separate round trip.
                var mediaItemIds = context.CollectionMedia
                            .Where(c => args.CollectionId.Contains(c.CollectionId))
                            .Select(c => c.MediaItemId).Distinct();
                queryable = queryable.Where(m => mediaItemIds.Contains(m.MediaItemId));
            }
            if (args.AgreementId != null && args.AgreementId.Count > 0) {
                // Keeps the ids of items linked to at least one of the requested agreements; for
                // example AgreementId {2, 7} keeps an item linked only to 7.
                var mediaItemIds = context.MediaItems
                            .Where(mi => mi.Agreements.Select(ag => ag.Id).Any(id => args.AgreementId.Contains(id)))
                            .Select(c => c.MediaItemId).Distinct();
                queryable = queryable.Where(m => mediaItemIds.Contains(m.MediaItemId));
            }
            if (args.WithConsentUserAgreement.HasValue) {
                // This raw SQL runs at once, and ToList brings every listed id into memory. The
                // Contains calls below then send that list back to the database as a list of
                // constants.
                var mediaItemIds = context.Database.SqlQuery<int>("SELECT DISTINCT mediaItemId FROM MediaItemConsentUserAgreements").ToList();
                // true keeps items with at least one consent row, false keeps items with none. In
                // this branch ConsentUserId and ConsentUserAgreements are not used.
                queryable = args.WithConsentUserAgreement.Value
                    ? queryable.Where(m => mediaItemIds.Contains(m.MediaItemId))
                    : queryable.Where(m => !mediaItemIds.Contains(m.MediaItemId));
            } else {
                if (args.ConsentUserId != null && args.ConsentUserId.Count > 0) {
                    // Each id becomes one equality condition, and the conditions are joined with
                    // OR; for ids 4 and 9 the clause reads m.ConsentUserId=4 OR m.ConsentUserId=9.
                    var idWhereClause = args.ConsentUserId.Select(consentUserId => string.Format("m.ConsentUserId={0}", consentUserId)).Join(" OR ");
                    var sql = "SELECT DISTINCT m.mediaItemId FROM MediaItemConsentUserAgreements m WHERE " + idWhereClause;
                    var mediaItemIds = context.Database.SqlQuery<int>(sql).ToList();
                    queryable = queryable.Where(m => mediaItemIds.Contains(m.MediaItemId));
                }
                // This filter comes after the ConsentUserId filter, so when both are given an item
                // must pass both.
                if (args.ConsentUserAgreements != null && args.ConsentUserAgreements.Count > 0) {
                    // Each pair has to match on both columns in one row, so user 4 with agreement
                    // 1 does not match a row for user 4 with agreement 2.
                    var idWhereClause = args.ConsentUserAgreements.Select(c => string.Format("m.ConsentUserId={0} AND m.ConsentAgreementId={1}", c.ConsentUserId, c.ConsentAgreementId)).Join(" OR ");
                    var sql = "SELECT DISTINCT m.mediaItemId FROM MediaItemConsentUserAgreements m WHERE " + idWhereClause;
                    var mediaItemIds = context.Database.SqlQuery<int>(sql).ToList();
                    queryable = queryable.Where(m => mediaItemIds.Contains(m.MediaItemId));
                }
            }

            if (null != args.IsPublished) {
                var state = args.IsPublished.Value ? AssetStates.MediaPublished : AssetStates.None;
                // Only the Published flag is compared, and all other state flags are masked away.
                // So the false case matches only when the masked value equals
                // AssetStates.None.
                queryable = queryable.Where(v => (v.State & AssetStates.MediaPublished) == state);
            }

            // The search string is lowered once, and every text field below is matched against the
            // lowered value.
            var search = args.SearchString;
            if (!string.IsNullOrEmpty(search)) {
                search = search.ToLower();
                int itemId;
                // A numeric search string also matches the item id exactly. For example "042"
                // parses to 42, so item 42 matches, as does any name that contains "042".
                if (int.TryParse(search, out itemId)) {
                    // If the search-string is a number and a valid mediaitemid
                    queryable = queryable.Where(
                            m => m.MediaVersion.Name.Contains(search)
                                || m.MediaVersion.Metadata.Any(md => md.StringValue.Contains(search))
                                || m.MediaVersion.MediaItem.Categories.Any(c => c.Name.Contains(search))
                                || m.MediaVersion.MediaItem.Vault.Name.Contains(search)
                                || m.MediaVersion.CreatedBy.Contains(search)
                                || m.MediaItemId == itemId);
                } else {
                    // A text search never matches an item id, only the name, metadata string
                    // values, category names, vault name and creator.
                    queryable = queryable.Where(
                            m => m.MediaVersion.Name.Contains(search)
                                || m.MediaVersion.Metadata.Any(md => md.StringValue.Contains(search))
                                || m.MediaVersion.MediaItem.Categories.Any(c => c.Name.Contains(search))
                                || m.MediaVersion.MediaItem.Vault.Name.Contains(search)
                                || m.MediaVersion.CreatedBy.Contains(search));
                }
            }
            // further filter on category
            if (args.CategoryId != null && args.CategoryId.Count > 0) {
                // only the media item also belonging to all the categories must be returned
                queryable = queryable.Where(m => args.CategoryId.All(id => m.Categories.Any(c => id == c.CategoryId)));
            }

            // sort
            queryable = ApplySortOrder(queryable, args.SortOrder);
            // paging
            if (args.Skip > 0)
                queryable = queryable.Skip(args.Skip);
            // A Take of 0 or less means no limit. Unlike the version query, paging always applies
            // here.
            if (args.Take > 0)
                queryable = queryable.Take(args.Take);

            // Nothing has run against the database yet apart from the raw SQL lookups; the caller
            // runs the query.
            return queryable;
        }

        /// <summary>
        /// Used by SearchByMediaVersion, so results are paged by Skip and Take.
        /// </summary>
        private IQueryable<DbMediaVersion> CreateSearchQuery(IVContext context, FindDbMediaItemQueryBase args) {
            return CreateSearchQuery(context, args, true);
        }

        /// <summary>
        /// Each row is one media version. applyPaging is false only for SearchCount, so the count
        /// and the paged list go through the same filters.
        /// </summary>
        private IQueryable<DbMediaVersion> CreateSearchQuery(IVContext context, FindDbMediaItemQueryBase args, bool applyPaging) {
            // The included MediaItem is what SearchByMediaVersion copies, and the Populate flags
            // add its collections under the MediaItem path.
            IQueryable<DbMediaVersion> queryable = context.MediaVersions.Include("MediaItem");
            if (args.PopulateCategories) {
                queryable = queryable.Include("MediaItem.Categories");
            }
            if (args.PopulateShared) {
                queryable = queryable.Include("MediaItem.MediaShareItems");
            }
            if (args.PopulateAgreements) {
                queryable = queryable.Include("MediaItem.Agreements");
            }
            // Both the version and its item have to be undeleted.
            queryable = queryable.Where(m => !m.MediaItem.Deleted && !m.Deleted);

            // Version ids count as a scoping filter here and take priority over MediaItemId and
            // MediaItemState below.
            var hasVersionId = args.VersionId != null && args.VersionId.Count > 0;

            if ((args.MediaItemId == null || args.MediaItemId.Count == 0) &&
                !hasVersionId &&
                (args.VaultsToSearch == null || args.VaultsToSearch.Length == 0) &&
                (args.CollectionId == null || args.CollectionId.Count == 0) &&
                (args.AgreementId == null || args.AgreementId.Count == 0) &&
                (args.ConsentUserId == null || args.ConsentUserId.Count == 0) &&
                (args.ConsentUserAgreements == null || args.ConsentUserAgreements.Count == 0) &&
                !args.WithConsentUserAgreement.HasValue)
                throw new ArgumentException("You have to supply at least one Vault id or Collection id or Agreement Id or ConsentUser Id or ConsentUserAgreements or WithConsentUserAgreement to search", "args");

            // build query
            if (hasVersionId)
                queryable = queryable.Where(m => args.VersionId.Contains(m.Id));
            else if (args.MediaItemId != null && args.MediaItemId.Count > 0)
                queryable = queryable.Where(m => args.MediaItemId.Contains(m.MediaItemId));
            else if (args.MediaItemState != MediaItemStates.All)
                queryable = queryable.Where(m => m.State == args.MediaItemState);

            // When version ids are given, the Current filter is skipped, so those exact versions
            // come back even if they are not current. Other VersionFilter values add no version
            // restriction, so all undeleted versions can match.
            if (!hasVersionId && args.VersionFilter == VersionFilter.Current)
                queryable = queryable.Where(m => m.Id == m.MediaItem.CurrentVersionId);

            // Vaults come from the version's item, and an item with no vault counts as vault 0.
            if (args.VaultsToSearch != null && args.VaultsToSearch.Length > 0)
                queryable = queryable.Where(m => args.VaultsToSearch.Contains((m.MediaItem.VaultId ?? 0)));
            if (args.CollectionId != null && args.CollectionId.Count > 0) {
                var mediaItemIds = context.CollectionMedia
                            .Where(c => args.CollectionId.Contains(c.CollectionId))
                            .Select(c => c.MediaItemId).Distinct();
                queryable = queryable.Where(m => mediaItemIds.Contains(m.MediaItemId));
            }
            if (args.AgreementId != null && args.AgreementId.Count > 0) {
                var mediaItemIds = context.MediaItems
                            .Where(mi => mi.Agreements.Select(ag => ag.Id).Any(id => args.AgreementId.Contains(id)))
                            .Select(c => c.MediaItemId).Distinct();
                queryable = queryable.Where(m => mediaItemIds.Contains(m.MediaItemId));
            }
            // Here the consent check uses the ConsentUserAgreements navigation inside the main
            // query instead of raw SQL, so nothing runs at this point.
            if (args.WithConsentUserAgreement.HasValue) {
                var mediaItems = args.WithConsentUserAgreement.Value
                    ? context.MediaItems.Where(m => m.ConsentUserAgreements.Any())
                    : context.MediaItems.Where(m => !m.ConsentUserAgreements.Any());
                var mediaItemIds = mediaItems.Select(c => c.MediaItemId);
                queryable = queryable.Where(m => mediaItemIds.Contains(m.MediaItemId));
            } else {
                if (args.ConsentUserId != null && args.ConsentUserId.Count > 0) {
                    IQueryable<DbMediaItem> mediaItems = null;
                    // One subquery is made for each consent user id, and Union merges them without
                    // duplicates. For ids {4, 9} an item matches if any of its agreement rows
                    // belongs to user 4 or to user 9.
                    foreach (var consentUserId in args.ConsentUserId) {
                        var mi = context.MediaItems.Where(m => m.ConsentUserAgreements.Any(c => c.ConsentUserId == consentUserId));
                        mediaItems = mediaItems == null ? mi : mediaItems.Union(mi);
                    }
                    if (mediaItems != null) {
                        var mediaItemIds = mediaItems.Select(c => c.MediaItemId);
                        queryable = queryable.Where(m => mediaItemIds.Contains(m.MediaItemId));
                    }
                }
            }
            // This sits outside the else above, so pairs are applied here even when
            // WithConsentUserAgreement is set, which the item query does not do.
            if (args.ConsentUserAgreements != null && args.ConsentUserAgreements.Count > 0) {
                IQueryable<DbMediaItem> mediaItems = null;
                // Each pair needs a row matching both its user and its agreement, and the pair
                // results are unioned, so an item matching any one pair is kept.
                foreach (var cua in args.ConsentUserAgreements) {
                    var mi = context.MediaItems.Where(m => m.ConsentUserAgreements.Any(c => c.ConsentUserId == cua.ConsentUserId && c.ConsentAgreementId == cua.ConsentAgreementId));
                    mediaItems = mediaItems == null ? mi : mediaItems.Union(mi);
                }
                if (mediaItems != null) {
                    var mediaItemIds = mediaItems.Select(c => c.MediaItemId);
                    queryable = queryable.Where(m => mediaItemIds.Contains(m.MediaItemId));
                }
            }

            if (null != args.IsPublished) {
                var state = args.IsPublished.Value ? AssetStates.MediaPublished : AssetStates.None;
                // The published flag is read from the item's state, not from the version, so every
                // version of a published item passes.
                queryable = queryable.Where(v => (v.MediaItem.State & AssetStates.MediaPublished) == state);
            }
            // The text search uses the version's own name, metadata and creator, but takes
            // categories and vault from its item.
            var search = args.SearchString;
            if (!string.IsNullOrEmpty(search)) {
                search = search.ToLower();
                int itemId;
                // As in the item query, a numeric string also matches versions whose MediaItemId
                // equals the parsed value, so every version of that item can match.
                if (int.TryParse(search, out itemId)) {
                    // If the search-string is a number and a valid mediaitemid
                    queryable = queryable.Where(
                            m => m.Name.Contains(search)
                                || m.Metadata.Any(md => md.StringValue.Contains(search))
                                || m.MediaItem.Categories.Any(c => c.Name.Contains(search))
                                || m.MediaItem.Vault.Name.Contains(search)
                                || m.CreatedBy.Contains(search)
                                || m.MediaItemId == itemId);
                } else {
                    queryable = queryable.Where(
                            m => m.Name.Contains(search)
                                || m.Metadata.Any(md => md.StringValue.Contains(search))
                                || m.MediaItem.Categories.Any(c => c.Name.Contains(search))
                                || m.MediaItem.Vault.Name.Contains(search)
                                || m.CreatedBy.Contains(search));
                }
            }
            // further filter on category
            if (args.CategoryId != null && args.CategoryId.Count > 0) {
                // only the media item also belonging to all the categories must be returned
                queryable = queryable.Where(m => args.CategoryId.All(id => m.MediaItem.Categories.Any(c => id == c.CategoryId)));
            }

            // sort
            queryable = ApplySortOrder(queryable, args.SortOrder);
            // paging
            if (applyPaging && args.Skip > 0)
                queryable = queryable.Skip(args.Skip);
            // A Take of 0 or less means no limit. SearchCount builds the query without paging, so
            // it counts every match.
            if (applyPaging && args.Take > 0)
                queryable = queryable.Take(args.Take);

            // The query is still deferred and is run by the caller's Count or ToList.
            return queryable;
        }
    }
}
