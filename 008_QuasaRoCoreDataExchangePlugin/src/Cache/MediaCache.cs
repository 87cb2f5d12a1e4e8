/*
 * Loads the vaults whose metadata definitions include every id named by SpecificMetadataValidator
 * trigger validations, and the media items in those vaults, then builds CachedMediaItem wrappers
 * on demand. Lookups go through CachedMedia first. Misses, and entries older than three minutes,
 * are rebuilt from the MediaItems list loaded at construction, with metadata fetched lazily. The
 * services, repositories and definition map are static, so every MediaCache shares them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.DataAccess.Entities;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.DataExchangePlugin.Util;
using QuasaRo.DataExchange.Common.Configuration;

namespace QuasaRo.Core.DataExchangePlugin.Cache
{
    public class MediaCache
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MediaCache));

        public DataExchangePluginInstance Instance;

        public List<Vault> Vaults;

        public List<MediaItem> MediaItems;

        /// <summary>
        /// Keyed by media version id; CachedMediaItem.Create, Update and Remove write to this
        /// dictionary through the instance's cache.
        /// </summary>
        public ConcurrentDictionary<int, CachedMediaItem> CachedMedia = new ConcurrentDictionary<int, CachedMediaItem>();

        private static IVaultService _vaultService;

        private static IMediaItemRepository _mediaItemRepository;

        private static IMetadataDefinitionRepository _metadataDefinitionRepository;

        private static IMetadataRepository _metadataRepository;

        /// <summary>
        /// Maps metadata definition id to definition. It is built on first construction and rebuilt
        /// in CreateCachedItem whenever fetched metadata refers to an unknown id.
        /// </summary>
        private static Dictionary<int, MetadataDefinition> MetadataDefinitions;

        public MediaCache(DataExchangePluginInstance instance, DataExchangeRemoteConfiguration remoteConfiguration)
        {
            Instance = instance;
            if (_vaultService == null)
            {
                _vaultService = IVObjectFactory.GetInstance<IVaultService>();
                _mediaItemRepository = IVObjectFactory.GetInstance<IMediaItemRepository>();
                _metadataDefinitionRepository = IVObjectFactory.GetInstance<IMetadataDefinitionRepository>();
                MetadataDefinitions = _metadataDefinitionRepository.GetAll().ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToMetadataDefinition());
                _metadataRepository = IVObjectFactory.GetInstance<IMetadataRepository>();
            }

            // The parameters of these validators are taken as metadata definition ids, cast to
            // int.
            IEnumerable<Validator> validators = remoteConfiguration.QuasaRoSettings.Triggers
                .SelectMany(t => t.Validations.Where(v => v.Typestr.Contains("SpecificMetadataValidator")));

            List<int> criteriaMddIds = validators.SelectMany(v => v.Parameter.Select(p => (int) p))
                    .ToList();

            // With no criteria ids the constructor stops here, leaving Vaults and MediaItems null.
            if (!criteriaMddIds.Any())
            {
                Log.Info("No DataExchange vaults where found!!");
                return;
            }

            // The log callback runs when the block is disposed, after Vaults has been assigned, so
            // it reports the filtered count.
            using (var findVaults = new BlockStopWatch((span => Log.Info($"{Vaults.Count} InRiver vaults were found. Time: {(long) span.TotalMilliseconds} ms."))))
            {
                // A vault is kept only if it defines every criteria id: with criteria {5, 7}, a
                // vault defining {5, 7, 9} is kept and one defining only {5} is dropped.
                Vaults = _vaultService.Find(new VaultQuery
                    {
                        Populate = new VaultPopulationQuery
                        {
                            MetadataDefinitions = true
                        }
                    }
                    )
                    .Where(v => criteriaMddIds.All(id => v.MetadataDefinitions.Select(mdd => mdd.MetadataDefinition.Id)
                                    .Contains(id)))
                    .ToList();
            }

            // When no vault matches, MediaItems stays null; GetMediaById tolerates that through
            // its null-conditional lookup.
            if (Vaults.Any())
            {
                Log.Info($"Found {Vaults.Count} DataExchange vaults: " + Vaults.Select(v => v.Name)
                             .Aggregate((n1, n2) => n1 + ", " + n2));

                MediaItems = FindMedia();
            }
        }

        /// <summary>
        /// Both filters are optional, and passing neither returns every media item in the matched
        /// vaults. Vaults must be set, which the constructor does only when criteria ids exist.
        /// </summary>
        public List<MediaItem> FindMedia(List<int> mediaItemId = null, List<int> mediaVersionId = null)
        {
            var mediaItems = new List<MediaItem>();
            // The callback captures the mediaItems variable, so on dispose it logs the count of
            // the list assigned inside the block.
            using (var stopWatch = new BlockStopWatch((span => Log.Info($"{mediaItems.Count} media was fetched from the DataExchange vaults. Time: {(long) span.TotalMilliseconds} ms."))))
            {
                var query = new FindDbMediaItemQuery
                {
                    VaultsToSearch = Vaults.Select(v => v.Id)
                        .ToArray(),
                    VersionId = mediaVersionId,
                    MediaItemId = mediaItemId,
                    PopulateCategories = Instance.RemoteConfiguration.QuasaRoSettings.IncludeCategories,
                    MediaItemState = MediaItemStates.All
                };
                mediaItems = _mediaItemRepository
                    .Find(query)
                    .Select(m => m.ToMediaItem(false))
                    .ToList();
            }

            return mediaItems;
        }

        /// <summary>
        /// Builds a fresh list of definition ids to watch for one item. Outbound members are kept
        /// only if the item's vault defines them, while criteria ids are added unfiltered, so an id
        /// that is both appears twice.
        /// </summary>
        private List<int> GetMetadataMonitorTemplate(Vault itemVault)
        {
            var metadataMonitor = new List<int>();

            // Add outbound members
            metadataMonitor.AddRange(Instance.RemoteConfiguration.QuasaRoSettings.OutboundMembers
                    .Select(e => e.MemberId)
                    .Where(mid => itemVault.MetadataDefinitions.Select(mdd => mdd.MetadataDefinition.Id)
                        .Contains(mid)));

            // Add criterias
            metadataMonitor.AddRange(Instance.RemoteConfiguration.QuasaRoSettings.Criterias.Select(c => c.MdDefinitionId));

            return metadataMonitor;
        }

        /// <summary>
        /// Finds the first loaded media item matching the query, fills in its metadata if absent,
        /// and registers a new CachedMediaItem for it. Any failure, including a missing item, is
        /// logged and yields null.
        /// </summary>
        public CachedMediaItem CreateCachedItem(Func<MediaItem, Boolean> query)
        {
            MediaItem item = null;

            try
            {
                using (new BlockStopWatch((span => Log.Info($"Cached media was fetched. Time: {(long) span.TotalMilliseconds} ms."))))
                {
                    item = MediaItems.FirstOrDefault(query);

                    if (item == null)
                    {
                        throw new ApplicationException("The item is missing!");
                    }

                    // Metadata is assigned onto the shared MediaItems entry, so later rebuilds of
                    // the same item skip this repository call.
                    if (item.Metadata == null)
                    {
                        var currentMetadata = _metadataRepository
                            .GetMetadata(new List<int>
                                {
                                    item.CurrentVersionId
                                }
                            )
                            .ToList();

                        // Reloads the whole definition map once if any fetched row names an
                        // unknown definition id; an id still missing after the reload makes the
                        // indexer below throw KeyNotFoundException.
                        if (!currentMetadata.All(md => MetadataDefinitions.ContainsKey(md.MetadataDefinitionId)))
                        {
                            MetadataDefinitions = _metadataDefinitionRepository.GetAll().ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToMetadataDefinition());
                        }

                        item.Metadata = currentMetadata
                            .Select(dbm => QuasaRo.Common.Data.Metadata.CreateInstance(MetadataDefinitions[dbm.MetadataDefinitionId], dbm.LanguageId, false, false, false, true)
                            )
                            .ToList();
                    }

                    CachedMediaItem newCachedMediaItem = CachedMediaItem.Create(Instance, item);
                    newCachedMediaItem.MetadataMonitor = GetMetadataMonitorTemplate(Vaults.FirstOrDefault(v => v.Id == item.VaultId)); // get a reference to the inRiver vault
                    return newCachedMediaItem;
                }
            }
            catch (KeyNotFoundException e)
            {
                Log.Error($"Metadatadefinition lookup failed for mediaitem {item?.Id ?? -1}.", e);
            }
            catch (Exception e)
            {
                Log.Warn("???.", e);
            }

            return null;
        }

        /// <summary>
        /// Cached entries are served only while at most three minutes old, counted from Created,
        /// which Update does not reset. Example: for an entry created at 10:00, a read at 10:02
        /// returns it, while a read at 10:04 removes it and, with createIfMissing, rebuilds it from
        /// MediaItems.
        /// </summary>
        public CachedMediaItem GetMediaByVersion(int versionId, Boolean createIfMissing = true)
        {
            if (CachedMedia.TryGetValue(versionId, out var cachedMediaItem))
            {
                // Make sure the item is not too old
                if (DateTime.Now.Subtract(cachedMediaItem.Created)
                    .TotalMinutes > 3)
                {
                    cachedMediaItem.Remove();
                }
                else
                {
                    return cachedMediaItem;
                }
            }

            if (createIfMissing)
            {
                return CreateCachedItem(i => i.CurrentVersionId == versionId);
            }

            return null;
        }

        /// <summary>
        /// Translates the media id into its current version id through MediaItems so that the
        /// versioned cache is used. When no loaded item has that id, the fallback search also finds
        /// nothing and yields null.
        /// </summary>
        public CachedMediaItem GetMediaById(int mediaId, Boolean createIfMissing = true)
        {
            int? versionId = MediaItems?.FirstOrDefault(m => m.Id == mediaId)?.CurrentVersionId;

            if (versionId.HasValue)
            {
                return GetMediaByVersion(versionId.Value, createIfMissing);
            }

            if (createIfMissing)
            {
                return CreateCachedItem(i => i.Id == mediaId);
            }

            return null;
        }
    }
}
