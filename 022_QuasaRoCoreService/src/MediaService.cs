/*
 * Implements the core media item operations: searching with vault-based access control and
 * optional population of related data, saving edited fields, and creating, updating, deleting and
 * restoring items. Find first passes the query through PrepareMediaItemQuery, which turns media
 * and published-media URLs into version and format filters. It then limits the search to vaults
 * the user may view, asks MediaItemRepository for rows, and fills each requested part through a
 * FindContext that other services receive. SaveInternal loads all affected rows once, writes each
 * item in its own CoreTransactionScope, retries on database concurrency or update errors, and
 * queues re-indexing. Deletions check vault write rights first, then notify the cache and the
 * search service.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Transactions;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Html;
using QuasaRo.Common.Lib.Collections.Generic;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Common.Serialization;
using QuasaRo.Common.Services;
using QuasaRo.Common.Util;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Exceptions;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Entities;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Lib;
using QuasaRo.Core.Telemetry;
using QuasaRo.Core.Transactions;
using QuasaRo.Core.Util;
using IMediaService = QuasaRo.Core.Common.Services.IMediaService;
using IService = QuasaRo.Common.Services.IService;

namespace QuasaRo.Core.Service
{
    /// <summary>
    /// Service that works on media items through the repositories and sibling services inherited
    /// from ServiceBase; Find and the populate steps read and write one FindContext per search, and
    /// the save and delete methods follow each repository write with cache and search index
    /// notifications.
    /// </summary>
    internal class MediaService : ServiceBase, IInnerMediaService
    {
        public MediaService(IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory)
            : base(serviceContext, serviceFactory, repositoryFactory)
        {
        }

        /// <summary>
        /// Turns a populate query whose metadata and format entries are given by description into
        /// one that holds plain ids, so later lookups need not resolve them again.
        /// </summary>
        public virtual MediaItemPopulationQuery PreparePopulateQuery(MediaItemPopulationQuery q)
        {
            // A null query is rejected here, before any service lookup is made.
            if (q == null)
            {
                throw new ArgumentNullException("q");
            }
            var preparedMediaItemPopulationQuery = new MediaItemPopulationQuery();

            // Each metadata query is resolved on its own, so one entry can never match the
            // definitions of another; the output keeps the same count and order as q.Metadata.
            foreach (var mq in q.Metadata)
            {
                var metadataDefinitions = MetadataDefinitionService.FindDbMetadataDefinitions(new List<MetadataQuery> {mq});
                // No match does not drop the entry: it becomes a filter on definition id 0, so the
                // slot is kept but points at no definition.
                if (metadataDefinitions.Count == 0)
                {
                    preparedMediaItemPopulationQuery.Metadata.Add(new MetadataQuery
                    {
                        Filter = { MetadataDefinitionId = 0 }
                    });
                }
                else if (metadataDefinitions.Count > 1)
                {
                    // More than one matching definition is treated as an error rather than picking
                    // one, so the whole preparation fails and nothing is returned.
                    throw new AmbiguousMatchException("More then one metadata was found");
                }
                else
                {
                    preparedMediaItemPopulationQuery.Metadata.Add(new MetadataQuery
                    {
                        Filter = { MetadataDefinitionId = metadataDefinitions[0].MetadataDefinitionId }
                    });
                }
            }

            // Media formats follow the same rule as metadata: none found gives id 0, exactly one
            // gives its id, and more than one throws.
            foreach (var mediaFormat in q.MediaFormats)
            {
                var ret = MediaFormatService.FindFormats(new List<MediaFormatBase>() { mediaFormat });
                if (ret.Count == 0)
                {
                    preparedMediaItemPopulationQuery.MediaFormats.Add(new MediaFormatBase { Id = 0 });
                }
                else if (ret.Count > 1)
                {
                    throw new AmbiguousMatchException("More then one media format was found");
                }
                else
                {
                    preparedMediaItemPopulationQuery.MediaFormats.Add(new MediaFormatBase { Id = ret[0].Id });
                }
            }

            // Just copy every other populate option, this do not need any pre-processing
            preparedMediaItemPopulationQuery.CanBeDownloaded = q.CanBeDownloaded;
            // The remaining options are assigned straight from q, so any collections here are the
            // same objects the caller passed in.
            preparedMediaItemPopulationQuery.Categories = q.Categories;
            preparedMediaItemPopulationQuery.Agreements = q.Agreements;
            preparedMediaItemPopulationQuery.DisableHtml = q.DisableHtml;
            preparedMediaItemPopulationQuery.Access = q.Access;
            preparedMediaItemPopulationQuery.Language = q.Language;
            preparedMediaItemPopulationQuery.PublishInfo = q.PublishInfo;
            preparedMediaItemPopulationQuery.PublishInformation = q.PublishInformation;
            preparedMediaItemPopulationQuery.PublishDetails = q.PublishDetails;
            preparedMediaItemPopulationQuery.Shared = q.Shared;

            return preparedMediaItemPopulationQuery;
        }

        /// <summary>
        /// Runs a search and builds MediaItem results; an empty list is returned when URL
        /// preparation finds nothing, when the user can view no vault, or when the repository finds
        /// no rows.
        /// </summary>
        public virtual List<MediaItem> Find(MediaItemQuery query)
        {
            if (query == null)
            {
                throw new ArgumentNullException("query");
            }

            // A search string equal to this fixed value makes the method throw a QuasaRoException
            // before any other work is done.
            if (query.Filter.SearchString == "GiveMeAnException123")
            {
                throw new QuasaRoException("I am giving you an exception123");
            }

            IList<DbMediaItem> dbMediaItems = null;
            // Preparation may change the query in place (version ids, formats, publish info) and
            // returns null when URL filters matched nothing, which is handled just below.
            query = PrepareMediaItemQuery(query);

            if (query == null)
            {
                return new List<MediaItem>();
            }
            var findDbMediaItemQuery = new FindDbMediaItemQuery(query);

            // Global administrators get a vault query with no role or access filter; everyone else
            // only gets vaults where they hold at least View.
            var isUserAnAdmin = GlobalRoleIdentityService.IsUserInRole(GlobalRoles.Administrator);

            var vaultQuery = new VaultQuery();
            if (!isUserAnAdmin)
            {
                // CurrentUserRole is populated so the Access step further down can read each
                // vault's role for this user.
                vaultQuery.Populate.CurrentUserRole = true;
                vaultQuery.Filter.UserMinAccess = VaultRoles.View;
                Log.Verbose("User is not global admin");
            }
            var vaultsForUser = VaultService.Find(vaultQuery);


            // The context collects everything found during this call and is later handed to the
            // helper services that fill metadata and conversions.
            var context = new FindContext(this);

            try
            {
                Log.Verbose("Search started");
                // Example: CategoryId [0] becomes null, so no category filter is applied; [0, 5]
                // or [5] stay unchanged.
                if (query.Filter.CategoryId != null && query.Filter.CategoryId.Count == 1 && query.Filter.CategoryId[0] == 0)
                {
                    // If searching for no categories, we cannot distinguish whether the user just did not select any categories or if 
                    // he only wants to display uncategorized categories, so just treat it as if none was selected
                    query.Filter.CategoryId = null;
                }
                // When the user can view no vault, the search is skipped and dbMediaItems stays
                // null, so the method returns an empty list after the finally block.
                if (vaultsForUser != null && vaultsForUser.Count > 0)
                {
                    var vaultId = query.Filter.VaultId;
                    int[] vaultsToSearch;
                    // An empty vault filter, or one containing 0, means all vaults the user can
                    // see. Example: VaultId [0, 7] searches every user vault, and 7 is not checked
                    // separately.
                    if (vaultId.Count == 0 || vaultId.Any(x => x == 0))
                    {
                        vaultsToSearch = vaultsForUser.Select(v => v.Id).ToArray();
                    }
                    else
                    {
                        // Each requested vault must be one of the user's vaults. Example: VaultId
                        // [3, 5] with user vaults {3, 4} fails on 5 and throws, even though 3 is
                        // allowed.
                        if (!vaultId.All(id => vaultsForUser.Any(v => v.Id == id)))
                        {
                            // The join is built only when verbose logging is on; string.Join uses
                            // each vault object's ToString.
                            if (Log.IsVerboseEnabled())
                            {
                                Log.Verbose("User: " + CurrentUser.Username + " vaultsForUser:" + string.Join(",", vaultsForUser) + " vaultId:" + string.Join(",", vaultId));
                            }
                            throw new UnauthorizedAccessException("User has no access to the vault");
                        }
                        vaultsToSearch = vaultId.ToArray();
                    }

                    findDbMediaItemQuery.VaultsToSearch = vaultsToSearch;
                    // Collection, agreement, consent-agreement and consent-user filters are copied
                    // only when they hold at least one id, so an empty list leaves the repository
                    // query's value as it was.
                    if (query.Filter.CollectionId != null && query.Filter.CollectionId.Count > 0)
                    {
                        findDbMediaItemQuery.CollectionId = query.Filter.CollectionId;
                    }
                    if (query.Filter.AgreementId != null && query.Filter.AgreementId.Count > 0)
                    {
                        findDbMediaItemQuery.AgreementId = query.Filter.AgreementId;
                    }

                    if (query.Filter.ConsentUserAgreements != null && query.Filter.ConsentUserAgreements.Count > 0)
                    {
                        findDbMediaItemQuery.ConsentUserAgreements = query.Filter.ConsentUserAgreements;
                    }

                    // This flag is copied unconditionally, unlike the id lists above.
                    findDbMediaItemQuery.WithConsentUserAgreement = query.Filter.WithConsentUserAgreement;

                    if (query.Filter.ConsentUserId != null && query.Filter.ConsentUserId.Count > 0)
                    {
                        findDbMediaItemQuery.ConsentUserId = query.Filter.ConsentUserId;
                    }

                    // The resolved formats are kept on the context for the populate phase, and
                    // their ids also limit the SQL search.
                    if (query.Populate.MediaFormats.Count > 0)
                    {
                        var ret = MediaFormatService.FindFormats(query.Populate.MediaFormats);
                        context.MediaFormats = ret;
                        findDbMediaItemQuery.MediaFormats = ret.Select(f => f.Id).ToList();

                        // Add original format as well, needed for paging the search results
                        findDbMediaItemQuery.MediaFormats.Add(MediaFormatService.OriginalFormat.Id);
                        // Distinct removes the duplicate when the original format was already
                        // requested. Example: requested ids [4, 2] with original id 1 give [4, 2,
                        // 1]; requested [1, 4] give [1, 4].
                        findDbMediaItemQuery.MediaFormats = findDbMediaItemQuery.MediaFormats.Distinct().ToList();
                    }
                    Log.Verbose("search for:" + JsonConverter.Default.Serialize(findDbMediaItemQuery));

                    // This is the only repository search; every populate step below works from
                    // these rows and from the context.
                    dbMediaItems = MediaItemRepository.Find(findDbMediaItemQuery);
                    Log.Verbose(string.Format("Found {0} items.", dbMediaItems.Count));
                }
            }
            catch (Exception ex)
            {
                // The exception is logged here and rethrown with throw, so the caller sees the
                // original stack trace.
                Log.Error(ex);
                throw;
            }
            finally
            {
                // Runs on success, on the empty-vault path and on failure alike.
                Log.Verbose("Search completed");
            }

            if (dbMediaItems == null || dbMediaItems.Count == 0)
            {
                return new List<MediaItem>();
            }
            // The found rows and the prepared query are stored on the context before it is handed
            // to the services below.
            context.DbMediaItems = dbMediaItems;
            context.Query = query;

            // The FindContext object is wrapped for the whole populate phase and released when
            // this block is left, including on return or exception.
            using (new Context<FindContext>(context))
            {
                // Populate.MediaVersion is passed to the conversion, which decides what version
                // data each MediaItem carries.
                var mediaItems = dbMediaItems.Select(d => d.ToMediaItem(query.Populate.MediaVersion)).ToList();
                Log.Verbose(string.Format("Populate started: list count:{0}", mediaItems.Count));

                // Metadata is populated right after the media item to optimize the sql query
                if (query.Populate.Metadata.Count > 0)
                {
                    // The definitions are stored on the context first, because the dictionary
                    // lookup on the next line is given the same context object.
                    var metadataDefinitions = MetadataDefinitionService.FindDbMetadataDefinitions(query.Populate.Metadata);
                    context.MetadataDefinitions = metadataDefinitions;
                    var metadataDictionary = MetadataDefinitionService.GetMetadataDictionaryByDefinition(context);
                    context.MetadataDictionary = metadataDictionary;
                    Log.Verbose(string.Format("Metadata dictionary retrieved:{0}", context.MetadataDictionary.Count));
                    foreach (var mediaItem in mediaItems)
                    {
                        // Only editable metadata is exposed; entries with IsReadOnly set are
                        // dropped. The lookup is keyed by version id, not media item id.
                        mediaItem.Metadata = context.MetadataDictionary[mediaItem.VersionId].Where(x => x.IsReadOnly == false).ToList();
                    }
                    Log.Verbose(string.Format("Metadata populated: list count:{0}", mediaItems.Count));
                }

                if (query.Populate.MediaFormats.Count > 0)
                {
                    // fetch mediaConversions
                    var mediaConversionsDictionary = MediaConversionService.GetMediaInformationDictionary(context);
                    // Items without an entry in the conversion dictionary are skipped and keep
                    // whatever MediaConversions the conversion step gave them.
                    foreach (var mediaItem in mediaItems.Where(mediaItem => mediaConversionsDictionary.ContainsKey(mediaItem.VersionId)))
                    {
                        mediaItem.MediaConversions = mediaConversionsDictionary[mediaItem.VersionId];

                        foreach (var media in mediaItem.MediaConversions)
                        {
                            // Null entries in a conversion list are tolerated and skipped.
                            if (media != null)
                            {
                                // Render html for converted items
                                if (query.Populate.DisableHtml == false && media.Html == null)
                                {
                                    // HTML is rendered only when it is enabled and missing, so
                                    // HTML already present on a conversion is never overwritten.
                                    MediaContentService.RenderMediaDisplayInformation(media, mediaItem.VersionId, context.CorePublishInfo, query.MediaUrlBase);
                                }
                                // Conversions with no renderer get the default one, whether or not
                                // HTML rendering ran.
                                if (media.RendererId == null)
                                {
                                    MediaRenderer.SetDefaultRenderer(media);
                                }
                            }
                        }
                    }

                    Log.Verbose(string.Format("MediaConversions populated: list count:{0}", mediaItems.Count));
                }

                // CanBeDownloaded will be true if we can read the original binary content
                if (query.Populate.CanBeDownloaded)
                {
                    foreach (var mediaItem in mediaItems)
                    {
                        // The original content reference for each version is read from the context
                        // dictionary.
                        var reference = context.OriginalContentReferencesDictionary[mediaItem.VersionId];
                        if (reference.MediaStorageTypeId != null)
                        {
                            // Download is allowed only when the storage that holds the original
                            // can read binary content; with no storage type id the flag is left as
                            // set by the conversion.
                            mediaItem.CanBeDownloaded = MediaStorageService.GetMediaStorage(reference.MediaStorageTypeId.Value).CanReadBinaryContent();
                        }
                    }

                    Log.Verbose(string.Format("CanBeDownloaded populated: list count:{0}", mediaItems.Count));
                }

                // Populate publish data
                if (query.Populate.PublishInformation || query.Populate.PublishDetails)
                {
                    // One repository call fetches published references for all found versions; the
                    // PublishDetails flag is passed on so details are loaded only when asked for.
                    var publishedMediaContentReferencesDictionary = PublishedMediaContentRepository.
                        GetPublishedMediaContentReferenceDictionary(mediaItems.Select(i => i.VersionId).ToList(),
                        query.Populate.PublishDetails, false);

                    foreach (var mediaItem in mediaItems)
                    {
                        var publishedContentReferences = publishedMediaContentReferencesDictionary[mediaItem.VersionId].ToList();

                        if (query.Populate.PublishDetails)
                        {
                            // A missing MediaUrlBase falls back to "/", built as a relative URI,
                            // so published URLs become site-relative.
                            var contentUrl = new Uri(query.MediaUrlBase ?? "/", UriKind.RelativeOrAbsolute);
                            mediaItem.PublishInformation = publishedContentReferences.Select(x =>
                            {
                                // With details requested, each reference is converted with true
                                // and may get a URL, HTML and a renderer.
                                var publishInformation = x.ToPublishInformation(true);
                                if (publishInformation.Media != null)
                                {
                                    if (publishInformation.Media.Html == null && !query.Populate.DisableHtml)
                                    {
                                        // The path appended to the base is the published reference
                                        // id and the content name. Example: id 42 and name
                                        // "photo.jpg" give "42/photo.jpg".
                                        var appendPath = x.PublishedMediaContentReferenceId + "/" + x.MediaContentReference.Name;
                                        publishInformation.Media.Url = (MediaUrlUtil.CreateUrl(contentUrl, appendPath, true)).ToUrl();
                                        // The URL is assigned before rendering, and null is passed
                                        // instead of the context publish info, unlike the
                                        // conversion rendering above.
                                        MediaContentService.RenderMediaDisplayInformation(publishInformation.Media, mediaItem.VersionId, null, query.MediaUrlBase);
                                    }
                                    if (publishInformation.Media.RendererId == null)
                                    {
                                        MediaRenderer.SetDefaultRenderer(publishInformation.Media);
                                    }
                                }
                                return publishInformation;
                            }).ToList();
                        }
                        else
                        {
                            // Without details, the short form is used and Distinct removes entries
                            // equal by the PublishInformation type's equality.
                            mediaItem.PublishInformation = publishedContentReferences.Select(x => x.ToPublishInformation(false)).Distinct().ToList();
                        }
                    }
                    Log.Verbose(string.Format("PublishInformation populated: list count:{0}", mediaItems.Count));
                }
                
                
                // Access 
                if (query.Populate.Access)
                {
                    // vaultsForUser is not empty here, because an empty or null result already
                    // returned an empty list; ToDictionary would throw on a repeated vault id.
                    var vaultRoleDictionary = vaultsForUser.ToDictionary(v => v.Id, v => v.CurrentUserRole);
                    foreach (MediaItem mediaItem in mediaItems)
                    {
                        VaultRoles vaultRoles;
                        if (isUserAnAdmin)
                        {
                            // Administrators get View and AccessRightsWrite on every item,
                            // regardless of the vault.
                            vaultRoles = VaultRoles.View | VaultRoles.View | VaultRoles.AccessRightsWrite;
                        }
                        else
                        {
                            // A non-admin item whose vault is not in the user's list gets None
                            // rather than an exception.
                            vaultRoles = VaultRoles.None;
                            if (vaultRoleDictionary.ContainsKey(mediaItem.VaultId))
                            {
                                vaultRoles = vaultRoleDictionary[mediaItem.VaultId];
                            }
                        }
                        mediaItem.Access = vaultRoles;
                    }
                    Log.Verbose(string.Format("Access populated: list count:{0}", mediaItems.Count));
                }

                // Agreements 
                if (query.Populate.Agreements)
                {
                    foreach (MediaItem mediaItem in mediaItems)
                    {
                        // Only items that already carry consent agreements are touched; null or
                        // empty lists are left as they are.
                        var agreements = mediaItem.ConsentUserAgreements;
                        if (agreements != null && agreements.Count > 0)
                        {
                            // Each agreement is replaced by the application's version of it, and
                            // those it returns null for are removed. Example: three agreements
                            // where one lookup returns null leave two.
                            mediaItem.ConsentUserAgreements = mediaItem.ConsentUserAgreements
                                .Select(mediaItemConsentUserAgreement => ApplicationInstance.GetConsentUserAgreement(mediaItemConsentUserAgreement))
                                .Where(data => data != null).ToList();
                        }
                    }
                }

                return mediaItems;
            }
        }

        /// <summary>
        /// Resolves the URLs in Filter.Url into version and format ids and adds them to the same
        /// query object, which is returned; null means URLs were given but none could be resolved.
        /// </summary>
        internal virtual MediaItemQuery PrepareMediaItemQuery(MediaItemQuery query)
        {
            if (query == null)
            {
                throw new ArgumentNullException("query");
            }

            // If we want to search for specific urls, we need to find the version id's of the supplied urls and add the versionId for the query 
            if (query.Filter.Url.Count > 0)
            {
                // Ids from all URLs are gathered first and added to the query only after the loop.
                var versionIds = new UniqueList<int>(true);
                var mediaFormatIds = new UniqueList<int>(true);
                foreach (var url in query.Filter.Url)
                {
                    try
                    {
                        // Matches a 20-character key following a /media/ segment,
                        // case-insensitively; the key is then looked up as a media content
                        // reference.
                        var match = Regex.Match(url, @"/media/(?<mediaKey>[a-z,0-9]{20})/", RegexOptions.IgnoreCase | RegexOptions.Compiled);

                        if (match.Success)
                        {
                            var mediaKey = match.Groups["mediaKey"].Value;
                            var mediaContentReference = MediaContentRepository.GetMediaContentReference(mediaKey);

                            if (mediaContentReference == null)
                            {
                                // Thrown only to reach the catch below, which logs it; the URL is
                                // then skipped and the loop continues.
                                throw new ApplicationException("Media url " + url + " not found in database");
                            }
                            versionIds.Add(mediaContentReference.VersionId);
                            mediaFormatIds.Add(mediaContentReference.MediaFormatId);
                            // continue stops a media URL from also being tried as a
                            // published-media URL.
                            continue;
                        }

                        // Published-media URLs use the same key shape but are resolved through the
                        // published reference to its underlying content reference.
                        match = Regex.Match(url, @"/publishedmedia/(?<mediaKey>[a-z,0-9]{20})/", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                        if (match.Success)
                        {
                            var publishedMediaKey = match.Groups["mediaKey"].Value;
                            var publishedMediaContentReference = PublishedMediaContentRepository.GetPublishedMediaContentReference(publishedMediaKey);

                            if (publishedMediaContentReference == null)
                            {
                                throw new ApplicationException("publishedmedia url " + url + " not found in database");
                            }
                            versionIds.Add(publishedMediaContentReference.MediaContentReference.VersionId);
                            mediaFormatIds.Add(publishedMediaContentReference.MediaContentReference.MediaFormatId);

                            // Only the first published URL with an empty PublishInfo sets it;
                            // later ones see it already set and leave it.
                            if(query.Populate.PublishInfo == PublishInfo.Empty)
                            {
                                query.Populate.PublishInfo = new PublishInfo(publishedMediaContentReference.PublishingSourceIdentifier, null);
                            }
                            continue;
                        }
                        else
                        {
                            // Any URL matching neither pattern is logged as unrecognized by the
                            // catch below and ignored.
                            throw new ApplicationException("Unrecognized url " + url);
                        }
                    }
                    catch (Exception e)
                    {
                        // Every failure for one URL is logged and swallowed, so one bad URL never
                        // fails the whole search.
                        Log.Error("Error parsing url. ", e);
                    }
                }

                // Example: two URLs that both fail give zero version ids, so null is returned and
                // Find answers with an empty list instead of searching without a URL filter.
                if(versionIds.Count == 0)
                {
                    return null;
                }

                foreach (int versionId in versionIds)
                {
                    query.Filter.VersionId.Add(versionId);
                }
                foreach (int mediaFormatId in mediaFormatIds)
                {
                    // Each resolved format is added as an id-only entry so Find also loads the
                    // format that each URL pointed to.
                    query.Populate.MediaFormats.Add(new MediaFormatBase { Id = mediaFormatId });
                }

            }
            return query;
        }

        /// <summary>
        /// Creates a new media item, this is only a seldomly used operation, usually use the import methods instead
        /// when adding new media to an existing vault
        /// </summary>
        /// <param name="item">The item to create</param>
        public virtual void Create(DbMediaItem item)
        {
            // The cache is notified after the repository call returns, so a failing create sends
            // no notification.
            MediaItemRepository.Create(item);
            CacheEventHub.Instance.Notify(this, CacheEventType.MediaItemCreated, item.MediaItemId);
        }
        
        /// <summary>
        /// Saves the mediaItems, by default it saves metadata, categories and name
        /// </summary>
        /// <param name="mediaItems">Items to save</param>
        /// <param name="saveOptions">Determine what actually will be saved</param>
        public virtual void Save(IList<MediaItem> mediaItems, MediaServiceSaveOptions saveOptions)
        {
            // Null is rejected here; an empty list passes and SaveInternal returns without doing
            // any work.
            if (mediaItems == null)
            {
                throw new ArgumentNullException("mediaItems");
            }

            SaveInternal(mediaItems, saveOptions);
        }

        public virtual MediaServiceSaveResponse Save(MediaServiceSaveRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            // The response can be null when the request holds no items.
            return SaveInternal(request.MediaItems, request.SaveOptions);
        }

        /// <summary>
        /// Saves the chosen parts of each item, retrying the whole batch on database concurrency or
        /// update errors; retryCount counts the retries already made.
        /// </summary>
        protected virtual MediaServiceSaveResponse SaveInternal(IList<MediaItem> mediaItems, MediaServiceSaveOptions saveOptions, int retryCount = 0)
        {
            using (var trackMeasureEvent = Track.StartMeasureEvent("MediaService.SaveInternal"))
            {
                // The null-conditional yields null for a null list, so "0" is recorded instead.
                trackMeasureEvent.Properties["NoOfItems"] = (mediaItems?.Count.ToString() ?? "0");
                trackMeasureEvent.Properties["retryCount"] = retryCount.ToString();

                if (mediaItems == null || mediaItems.Count == 0)
                {
                    // Null or empty input returns null, so no repository call, cache notification
                    // or indexing job happens.
                    return null;
                }
                try
                {
                    var findMediaItemQuery = new FindDbMediaItemQuery()
                    {
                        MediaItemId = mediaItems.Select(m => m.Id).ToList(),
                        SortOrder = MediaItemSortOrders.None
                    };
                    // All rows are loaded in one query, unsorted, before the per-item loop.
                    var dbMediaItems = MediaItemRepository.Find(findMediaItemQuery);

                    foreach (var mediaItem in mediaItems)
                    {
                        // Each item gets its own scope, so Complete is reached for an item only
                        // when every step for it succeeded.
                        using (var transaction = new CoreTransactionScope())
                        {
                            // SingleOrDefault throws if the id appears on more than one loaded
                            // row, and gives null when it is missing, which is rejected next.
                            var dbMediaItem = dbMediaItems.SingleOrDefault(m => m.MediaItemId == mediaItem.Id);
                            if (dbMediaItem == null)
                            {
                                throw new QuasaRoCoreException(string.Format("The supplied media item ({0}) does not exist", mediaItem.Id));
                            }
                            if (dbMediaItem.CurrentVersionId == null)
                            {
                                throw new QuasaRoCoreException(string.Format("The media item ({0}) has no current version assigned", mediaItem.Id));
                            }
                            // Version id 0 means the current version. Example: an item with
                            // VersionId 0 whose current version is 17 saves metadata to 17;
                            // VersionId 12 saves to 12.
                            int versionId = mediaItem.VersionId == 0 ? dbMediaItem.CurrentVersionId.Value : mediaItem.VersionId;


                            // Save vault change
                            if ((saveOptions & MediaServiceSaveOptions.Vault) > 0)
                            {
                                MediaItemRepository.UpdateVault(mediaItem.Id, mediaItem.VaultId);
                            }

                            // Metadata
                            if ((saveOptions & MediaServiceSaveOptions.Metadata) > 0)
                            {
                                var dbMetadatas = new List<DbMetadata>();
                                // Null or empty metadata still leads to a SaveMetadata call, with
                                // an empty list.
                                if (mediaItem.Metadata != null && mediaItem.Metadata.Count > 0)
                                {
                                    var dbMetadata = mediaItem.Metadata.Select(DbMetadata.CreateMetadataInstance).ToList();

                                    foreach (DbMetadata item in dbMetadata)
                                    {
                                        // Every metadata row is tied to the resolved version id,
                                        // not to the one on the incoming entry.
                                        item.VersionId = versionId;
                                    }
                                    dbMetadatas.AddRange(dbMetadata);
                                }
                                MetadataService.SaveMetadata(dbMetadatas);
                            }
                            // Categories
                            if ((saveOptions & MediaServiceSaveOptions.Categories) > 0)
                            {
                                var categoryIds = new List<int>();
                                // With the Categories flag, null or empty categories pass an empty
                                // id list to the repository.
                                if (mediaItem.Categories != null && mediaItem.Categories.Count > 0)
                                {
                                    categoryIds = mediaItem.Categories.Select(c => c.Id).ToList();
                                }

                                try
                                {
                                    CategoryRepository.SaveCategoryForMediaItem(categoryIds, mediaItem.Id);
                                }
                                catch (ItemNotFoundException ex)
                                {
                                    // A missing item here is only warned about; the rest of this
                                    // item's save continues.
                                    Log.Warn(string.Format("Cannot save categories for media item {0}. Has it been removed?", mediaItem.Id), ex);
                                }
                            }

                            // Agreements
                            if ((saveOptions & MediaServiceSaveOptions.Agreements) > 0)
                            {
                                var agreementIds = new List<int>();

                                // The Agreements flag works like categories: no agreements passes
                                // an empty id list.
                                if (mediaItem.Agreements.Any())
                                {
                                    agreementIds = mediaItem.Agreements.Select(c => c.Id).ToList();
                                }
                                try
                                {
                                    AgreementRepository.SetMediaItemAgreements(mediaItem.Id, agreementIds);
                                }
                                catch (ItemNotFoundException ex)
                                {
                                    Log.Warn(string.Format("Cannot save agreements for media item {0}. Has it been removed?", mediaItem.Id), ex);
                                }
                            }

                            bool updateVersion = false;
                            var dbMediaVersion = dbMediaItem.MediaVersion;
                            // The loaded row carries the current version; any other version is
                            // fetched on its own so the checks below compare against the right
                            // data.
                            if (dbMediaVersion.Id != versionId)
                            {
                                // If the version is not the current, get the previous version
                                dbMediaVersion = MediaVersionRepository.Get(versionId, false);
                            }

                            // Check for changes
                            if ((saveOptions & MediaServiceSaveOptions.MarkAsOrganized) > 0 && (dbMediaVersion.State & MediaItemStates.MetadataOrganized) == 0)
                            {
                                // Only set the state if it not already set, otherwise let it be since we don´t want to change the file version unnecessary 
                                updateVersion = true;
                            }
                            // A null name means leave the name as it is.
                            if (mediaItem.Name != null && !Equals(mediaItem.Name, dbMediaVersion.Name))
                            {
                                updateVersion = true;
                            }
                            // The version row is updated only when state or name actually changes.
                            if (updateVersion)
                            {
                                MediaVersionRepository.Update(dbMediaVersion.Id, dbv =>
                                {
                                    // The organized state is OR-ed in, so the other state bits
                                    // stay as they were.
                                    if ((saveOptions & MediaServiceSaveOptions.MarkAsOrganized) > 0 && (dbMediaVersion.State & MediaItemStates.MetadataOrganized) == 0)
                                    {
                                        dbv.State |= MediaItemStates.MetadataOrganized;
                                    }

                                    // The name is compared again against the row passed to the
                                    // update callback.
                                    if (mediaItem.Name != null && !Equals(mediaItem.Name, dbv.Name))
                                    {
                                        dbv.Name = mediaItem.Name;
                                    }
                                });

                            }

                            // Without this call the scope ends without completion and this item's
                            // writes are not committed.
                            transaction.Complete();
                        }
                        // The cache notification is sent after the scope ends, once per saved
                        // item.
                        CacheEventHub.Instance.Notify(this, CacheEventType.MediaItemStored, mediaItem.Id);
                    }
                    // Indexing is queued once for the whole batch, after every item was saved, and
                    // its job id is returned.
                    var queuedIndexingJobId = SearchService.QueueIndexAssets(mediaItems.Select(m => m.Id).ToList(), 1);
                    return new MediaServiceSaveResponse()
                    {
                        QueuedJobId = queuedIndexingJobId
                    };
                }
                catch (DatabaseConcurrencyException ex)
                {
                    Track.Exception("SaveItem failed, retry?", ex);
                    // Up to three retries, so at most four attempts in all. Each retry reloads the
                    // rows and starts again from the first item, including items already saved.
                    if (retryCount < 3)
                    {
                        Log.Warn(ex.Message, ex);
                        Log.Warn(string.Format("Retrying for the {0} time.", retryCount + 1));
                        return SaveInternal(mediaItems, saveOptions, retryCount + 1);
                    }
                    // Out of retrys
                    Log.Error(ex.Message, ex);
                    // After the last retry the exception is logged as an error and rethrown.
                    throw;
                }
                catch(DatabaseUpdateException ex) 
                {
                    // Update failures are retried exactly like concurrency failures.
                    Track.Exception("SaveItem failed, retry?", ex);
                    if (retryCount < 3)
                    {
                        Log.Warn(ex.Message, ex);
                        Log.Warn(string.Format("Retrying for the {0} time.", retryCount + 1));
                        return SaveInternal(mediaItems, saveOptions, retryCount + 1);
                    }
                    // Out of retrys
                    Log.Error(ex.Message, ex);
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure is tracked and rethrown without a retry.
                    Track.Exception("Save item failed", ex);
                    throw;
                }
            }
        }
        /// <summary>
        /// Writes the row as given and queues its re-indexing; no vault check or cache notification
        /// is made here.
        /// </summary>
        public virtual void Update(DbMediaItem mediaItem)
        {
            MediaItemRepository.Update(mediaItem);
            SearchService.QueueIndexAssets(new[] {mediaItem.MediaItemId}, 10);
        }

        public virtual void DeleteMediaItem(int mediaItemId)
        {
            // Id 0 is rejected before any vault lookup.
            if (mediaItemId == 0)
            {
                throw new ArgumentException("You need to supply a valid mediaItem id", "mediaItemId");
            }

            DeleteMediaItems(new List<int>{mediaItemId});
        }

        public virtual void DeleteMediaItems(List<int> mediaItemIds)
        {
            if (mediaItemIds == null)
            {
                throw new ArgumentNullException("mediaItemIds");
            }
            // Rights are checked per vault that holds the items, not per item, so items in one
            // vault cost one check.
            var vaultIds = VaultRepository.GetVaultIdsForMediaItems(mediaItemIds);

            foreach (int vaultId in vaultIds)
            {
                // Delete needs AccessRightsWrite on the vault; View alone is not enough.
                var hasVaultDeletePermission =
                    (VaultService.GetVaultAccessForUser(CurrentUser, vaultId) & VaultRoles.AccessRightsWrite) != VaultRoles.None;
                if (!hasVaultDeletePermission)
                {
                    // One vault without rights stops the whole batch before anything is deleted.
                    throw new VaultDeniedException("The user is not allowed to delete the items");
                }
            }

            // Passes false, so the items are not expired at once.
            DeleteMediaItems(mediaItemIds, false);
        }

        private void DeleteMediaItems(List<int> mediaItemIds, bool expireImmediately)
        {
            // The repository delete, cache notification and search removal run in this order; a
            // failure in one skips the ones after it.
            MediaItemRepository.DeleteItems(mediaItemIds, expireImmediately);
            CacheEventHub.Instance.Notify(this, CacheEventType.MediaItemDeleted, mediaItemIds);
                    SearchService.DeleteAssets(mediaItemIds);
        }

        public virtual void DeleteMediaItemsAndExpireTrashcan(List<int> mediaItemIds)
        {
            // Only admins should be able to delete the media items and expire the trashcan immediately
            ThrowUnlessRole(GlobalRoles.Administrator);
            if (mediaItemIds == null)
            {
                throw new ArgumentNullException("mediaItemIds");
            }

            DeleteMediaItems(mediaItemIds, true);
        }

        public virtual void DeleteAllMediaItemsInVault(int vaultId)
        {
            // Needs AccessRightsWrite on the vault, the same right that single-item deletion
            // checks.
            var hasVaultRights = (VaultService.GetVaultAccessForUser(CurrentUser, vaultId) & VaultRoles.AccessRightsWrite) != VaultRoles.None;
            if (!hasVaultRights)
            {
                throw new VaultDeniedException("The user is not allowed to delete the item");
            }
            // The repository delete and the queued search deletion share one scope, completed only
            // when both calls succeed.
            using (var transactionScope = new CoreTransactionScope())
            {
                MediaItemRepository.DeleteItemsInVault(vaultId);
                SearchService.QueueDeleteAssetsInVault(vaultId);
                transactionScope.Complete();
            }
        }

        public virtual void EnsurePublishingSource(string publishingSourceIdentifier)
        {
            // Null is rejected here; any other string is passed on unchanged.
            if (publishingSourceIdentifier == null)
            {
                throw new ArgumentNullException("publishingSourceIdentifier");
            }

            ApplicationInstance.EnsurePublishingSource(publishingSourceIdentifier);
        }

        public virtual DbMediaItem GetMediaItem(int mediaItemId)
        {
            return MediaItemRepository.GetMediaItem(mediaItemId, false);
        }

        /// <summary>
        /// Updates a media item
        /// </summary>
        /// <param name="item"></param>
        [Obsolete("Use Update instead")]
        public virtual void UpdateMediaItem(DbMediaItem item)
        {
            Update(item);
        }

        public virtual IList<MediaItem> GetDeletedMedia(int skip, int take)
        {
            // Administrators only; skip and take page through the deleted items.
            ThrowUnlessRole(GlobalRoles.Administrator);
            return MediaItemRepository.GetDeletedMedia(skip, take).Select(m => m.ToMediaItem(true)).ToList();
        }

        public virtual void UndeleteMedia(int id)
        {
            ThrowUnlessRole(GlobalRoles.Administrator);
            // The item is restored first, then queued for re-indexing.
            MediaItemRepository.UndeleteMedia(id);
            SearchService.QueueIndexAssets(new[] { id }, 9);
        }

        public virtual void QueueForCleanup(int id)
        {
            // Administrators only; the repository queues the item and no cache or search call is
            // made here.
            ThrowUnlessRole(GlobalRoles.Administrator);
            MediaItemRepository.QueueForCleanup(id);
        }
    }

}
