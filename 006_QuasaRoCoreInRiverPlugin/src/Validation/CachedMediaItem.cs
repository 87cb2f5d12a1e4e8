/*
 * Tracks one media item in InRiverCache.CachedMedia, keyed by its CurrentVersionId, with flags and
 * a list of ids that decide when its trigger may be reported.
 */
using QuasaRo.Common.Data;
using System;
using System.Collections.Generic;
using QuasaRo.InRiverPlugin.Common.Models;

namespace QuasaRo.Core.InRiverPlugin.Validation
{
    public class CachedMediaItem
    {
        public DateTime Created { get; set; }

        public MediaItem MediaItem { get; set; }

        public bool IsMediaItemStored { get; set; }

        public bool IsQueued { get; set; }

        /// <summary>
        /// While any ids remain here, GetTriggerType reports None.
        /// </summary>
        public List<int> MetadataMonitor { get; set; }

        public TriggerType TriggerType { get; set; }
        public static CachedMediaItem Create(MediaItem mediaItem)
        {
            // Starts with no trigger and nothing stored, and replaces any entry already cached
            // under the same version id.
            var media = new CachedMediaItem { MediaItem = mediaItem, TriggerType = TriggerType.None, IsMediaItemStored = false, MetadataMonitor = new List<int>(), IsQueued = false, Created = DateTime.Now };

            InRiverCache.CachedMedia.AddOrUpdate(media.MediaItem.CurrentVersionId, media, (key, oldValue) =>
            {
                return media;
            });

            return media;
        }

        public void Remove()
        {
            // Without a MediaItem there is no key, so nothing is removed.
            if (MediaItem == null)
            {
                return;
            }
            CachedMediaItem oldMedia;
            InRiverCache.CachedMedia.TryRemove(MediaItem.CurrentVersionId, out oldMedia);
        }
        /// <summary>
        /// Gives the stored TriggerType only after IsMediaItemStored is set and MetadataMonitor is
        /// empty; otherwise it gives None.
        /// </summary>
        public TriggerType GetTriggerType()
        {
            if (MetadataMonitor.Count != 0 || !IsMediaItemStored)
            {
                return TriggerType.None;
            }
            return TriggerType;
        }

        public void Update()
        {
            // Stores this instance under its current version id, replacing whatever entry is
            // there.
            InRiverCache.CachedMedia.AddOrUpdate(MediaItem.CurrentVersionId, this, (key, oldValue) =>
            {
                return this;
            });
        }
    }
}
