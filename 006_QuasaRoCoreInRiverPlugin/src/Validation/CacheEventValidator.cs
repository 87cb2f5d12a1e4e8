using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using QuasaRo.InRiverPlugin.Common.Models;
using QuasaRo.InRiverPlugin.Common.Validation;
using InRiverEventEnum = QuasaRo.Core.DataExchangePlugin.DataExchangeEventEnum;

namespace QuasaRo.Core.InRiverPlugin.Validation
{
    /// <summary>
    /// Maps events to triggers. Resource events map directly. Media events are gathered into one
    /// static entry per media item until its MediaItemStored decides the trigger.
    /// </summary>
    public class CacheEventValidator : ICacheEventValidator
    {
        /// <summary>
        /// Static, so the gathered state is shared across all validator instances and calls. Keyed
        /// by media item id.
        /// </summary>
        private static readonly ConcurrentDictionary<int, CacheEventEntry> Entries = new ConcurrentDictionary<int, CacheEventEntry>();
        public TriggerType Validate(ValidationData data, long[] parameter, TriggerType chainInput = TriggerType.None)
        {
            var result = TriggerType.None;
            CacheEventEntry currEntry;

            switch ((InRiverEventEnum)data.IvEventType)
            {
                case InRiverEventEnum.CreateResource:
                    result = TriggerType.Create;
                    break;
                case InRiverEventEnum.MediaItemDeleted:
                case InRiverEventEnum.DeleteResource:
                    result = TriggerType.Delete;
                    foreach (var id in data.IntListArg) Entries.TryRemove(id, out currEntry);
                    break;
                case InRiverEventEnum.UpdateResource:
                    result = TriggerType.Update;
                    break;
                case InRiverEventEnum.MediaItemCreated:
                    Entries.GetOrAdd(data.IntArg.Value, id => new CacheEventEntry()).ItemCreated = true;
                    break;
                case InRiverEventEnum.MediaItemStored:
                    // Gives Create if a creation of the item was seen, Update if only its version or
                    // metadata changed, and otherwise None. Its entry is removed in every case, so
                    // its next events start fresh.
                    if (Entries.TryRemove(data.IntArg.Value, out currEntry) && (currEntry.ItemCreated || currEntry.MediaVersionUpdated || currEntry.MetadataStored))
                    {
                        result = currEntry.ItemCreated ? TriggerType.Create : TriggerType.Update;
                    }
                    break;
                case InRiverEventEnum.MetadataStored:
                    EntryOfVersion(JsonConvert.DeserializeObject<List<MetadataArgument>>(data.Json).FirstOrDefault()?.VersionId ?? 0).MetadataStored = true;
                    break;

                case InRiverEventEnum.MediaVersionAltered:
                    EntryOfVersion(JsonConvert.DeserializeObject<MediaVersionArgument>(data.Json).NewVersionId).MediaVersionUpdated = true;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Metadata and version events name a version, which the InRiver cache maps to its item (the
        /// lookup the plug-in makes for the same event).
        /// </summary>
        private static CacheEventEntry EntryOfVersion(int versionId)
        {
            var itemId = InRiverCache.GetMediaByVersion(versionId)?.MediaItem.Id ?? 0;
            return Entries.GetOrAdd(itemId, id => new CacheEventEntry());
        }
    }

    /// <summary>
    /// Flags gathered for one media item between its events and its MediaItemStored event.
    /// </summary>
    public class CacheEventEntry
    {
        public bool ItemCreated { get; set; }

        public bool MetadataStored { get; set; }

        public bool MediaVersionUpdated { get; set; }
    }
}
