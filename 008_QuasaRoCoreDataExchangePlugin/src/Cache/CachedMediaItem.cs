/*
 * Holds cache state for one media item and keeps itself registered in its instance's media cache,
 * keyed by the item's current version id. Create and Update insert or replace that entry, and
 * Remove drops it. GetTriggerType reports the pending trigger only once the item is stored and no
 * monitored metadata remains.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.DataExchange.Common.Configuration;

namespace QuasaRo.Core.DataExchangePlugin.Cache
{
    public class CachedMediaItem
    {
        public static CachedMediaItem Create(DataExchangePluginInstance instance, MediaItem mediaItem)
        {
            var media = new CachedMediaItem
            {
                Instance = instance,
                MediaItem = mediaItem,
                TriggerType = TriggerType.None,
                IsMediaItemStored = false,
                MetadataMonitor = new List<int>(),
                IsQueued = false,
                Created = DateTime.Now
            };
            // Replaces any entry already held for the same version id, so the newest wrapper wins.
            instance.mediaCache.CachedMedia.AddOrUpdate(media.MediaItem.CurrentVersionId, media, (key, oldValue) => media);

            return media;
        }

        public DataExchangePluginInstance Instance { get; set; }

        public DateTime Created { get; set; }

        public MediaItem MediaItem { get; set; }

        public bool IsMediaItemStored { get; set; }

        public bool IsQueued { get; set; }

        public List<int> MetadataMonitor { get; set; }

        public TriggerType TriggerType { get; set; }

        public void Remove()
        {
            if (MediaItem == null)
            {
                return;
            }

            CachedMediaItem releaseMe;
            Instance.mediaCache.CachedMedia.TryRemove(MediaItem.CurrentVersionId, out releaseMe);
        }

        public TriggerType GetTriggerType()
        {
            // Example: with TriggerType set, IsMediaItemStored true and MetadataMonitor [5], this
            // yields None; once the list is empty it yields the set TriggerType.
            return MetadataMonitor.Count == 0 && IsMediaItemStored
                ? TriggerType
                : TriggerType.None;
        }

        public void Update()
        {
            Instance.mediaCache.CachedMedia.AddOrUpdate(MediaItem.CurrentVersionId, this, (key, oldValue) => this);
        }
    }
}
