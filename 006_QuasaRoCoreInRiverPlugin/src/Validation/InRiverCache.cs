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
using QuasaRo.InRiverPlugin.Common.Models;

namespace QuasaRo.Core.InRiverPlugin.Validation
{
    /// <summary>
    /// The media of the InRiver vaults (vaults holding every metadata definition the triggers' validators name)
    /// and the cache entries of items being dispatched, keyed by current version id.
    /// </summary>
    public static class InRiverCache
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(InRiverCache));

        private static InRiverPluginRemoteConfiguration _remoteConfiguration;

        public static List<Vault> Vaults = new List<Vault>();

        public static List<MediaItem> InRiverMediaItems { get; set; } = new List<MediaItem>();

        public static ConcurrentDictionary<int, CachedMediaItem> CachedMedia = new ConcurrentDictionary<int, CachedMediaItem>();

        public static void InitCache(InRiverPluginRemoteConfiguration remoteConfiguration)
        {
            _remoteConfiguration = remoteConfiguration;
            var mddIds = remoteConfiguration.QuasaRoSettings.Triggers.SelectMany(t => t.Validations).SelectMany(v => v.Parameter.Select(p => (int)p)).ToList();
            if (!mddIds.Any())
            {
                Log.Info("No InRiver vaults where found!!");
                return;
            }

            Vaults = IVObjectFactory.GetInstance<IVaultService>().Find(new VaultQuery { Populate = new VaultPopulationQuery { MetadataDefinitions = true } })
                .Where(v => mddIds.All(id => v.MetadataDefinitions.Select(mdd => mdd.MetadataDefinition.Id).Contains(id)))
                .ToList();
            if (Vaults.Any())
            {
                InRiverMediaItems = FindMedia();
            }
        }

        public static List<MediaItem> FindMedia(List<int> mediaItemId = null, List<int> mediaVersionId = null)
        {
            var mediaItems = new List<MediaItem>();
            using (new BlockStopWatch(span => Log.Info($"{mediaItems.Count} media was fetched from the InRiver vaults. Time: {(long)span.TotalMilliseconds} ms.")))
            {
                mediaItems = IVObjectFactory.GetInstance<IMediaItemRepository>()
                    .Find(new FindDbMediaItemQuery { VaultsToSearch = Vaults.Select(v => v.Id).ToArray(), VersionId = mediaVersionId, MediaItemId = mediaItemId, MediaItemState = MediaItemStates.All })
                    .Select(m => m.ToMediaItem(false))
                    .ToList();
            }

            return mediaItems;
        }

        private static CachedMediaItem CreateCachedItem(Func<MediaItem, bool> query)
        {
            var item = InRiverMediaItems.FirstOrDefault(query);
            if (item == null)
            {
                Log.Warn("The item is missing!");
                return null;
            }

            var cached = CachedMediaItem.Create(item);
            cached.MetadataMonitor.AddRange(_remoteConfiguration.QuasaRoSettings.Criterias.Select(c => c.MdDefinitionId));
            return cached;
        }

        public static CachedMediaItem GetMediaByVersion(int versionId, bool createIfMissing = true)
        {
            if (CachedMedia.TryGetValue(versionId, out var cachedMediaItem))
            {
                if (DateTime.Now.Subtract(cachedMediaItem.Created).TotalMinutes <= 3)
                {
                    return cachedMediaItem;
                }

                cachedMediaItem.Remove();
            }

            return createIfMissing ? CreateCachedItem(i => i.CurrentVersionId == versionId) : null;
        }

        public static CachedMediaItem GetMediaById(int mediaId, bool createIfMissing = true)
        {
            var versionId = InRiverMediaItems.FirstOrDefault(m => m.Id == mediaId)?.CurrentVersionId;
            if (versionId.HasValue)
            {
                return GetMediaByVersion(versionId.Value, createIfMissing);
            }

            return createIfMissing ? CreateCachedItem(i => i.Id == mediaId) : null;
        }
    }
}
