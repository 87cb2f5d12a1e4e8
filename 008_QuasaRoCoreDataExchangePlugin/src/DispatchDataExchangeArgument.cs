/*
 * Carries one data-exchange event and its payload between event dispatch and the validators,
 * serialized as JSON under fixed property names. The event constructor sorts a raw argument into
 * one of four payload slots by its runtime type. Validate checks the event against the plugin
 * instance's media cache and edits that cache in place, so events handled one after another see
 * each other's effects. ToString builds a log line, and ToValidationData flattens the slots into
 * the input that cache-event validators read, turning the object payloads into a JSON string.
 */
using QuasaRo.Common.Data;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.DataExchange.Common.Messages;
using QuasaRo.DataExchange.Common.Validation;
using ValidationData = QuasaRo.InRiverPlugin.Common.Validation.ValidationData;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace QuasaRo.Core.DataExchangePlugin
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public class DispatchDataExchangeArgument
    {
        [JsonProperty(PropertyName = "eventType", Required = Required.Always)] // mandatory!
        public DataExchangeEventEnum EventType { get; set; }

        [JsonProperty(PropertyName = "intArg", Required = Required.AllowNull)]
        public int? IntArg { get; set; }

        [JsonProperty(PropertyName = "intListArg", Required = Required.AllowNull)]
        public List<int> IntListArg { get; set; }

        [JsonProperty(PropertyName = "metadataArg", Required = Required.AllowNull)] // list since update allows multiple updates per cmd
        public List<MetadataArgument> MetadataArg { get; set; }

        [JsonProperty(PropertyName = "mediaVersionArg", Required = Required.AllowNull)]
        public MediaVersionArgument MediaVersionArg { get; set; }

        public DispatchDataExchangeArgument()
        {
            // Starts with an empty list so that Validate and ToString can call RemoveAll and Count
            // when the event carried no id list.
            IntListArg = new List<int>();
        }

        /// <summary>
        /// Fills exactly one payload slot, chosen by the runtime type of argument; a null argument,
        /// or one of any type not tested below, leaves only EventType set.
        /// </summary>
        public DispatchDataExchangeArgument(DataExchangeEventEnum eventType, object argument) : this()
        {
            EventType = eventType;
            if (argument == null)
            {
                return;
            }

            if (argument is int)
            {
                IntArg = (int)argument;
                return;
            }

            if (argument is IEnumerable<int>)
            {
                IntListArg = ((IEnumerable<int>)argument).ToList();
                return;
            }

            // A single MetadataCacheArgs is rejected with ArgumentException; only a List of them
            // is converted.
            if (argument is MetadataCacheArgs)
            {
                throw new ArgumentException("Supplying an Argument of type MetadataCacheArgs is no longer supported!");
            }

            if (argument is List<MetadataCacheArgs>)
            {
                // Each entry becomes a MetadataArgument with both values turned into strings. A
                // missing metadata or a null value gives an empty string, and the definition id
                // comes from the after state, or is 0 when that is absent. For example, an entry
                // with no MetadataBefore and an after value of 5 gives ValueBefore "" and
                // ValueAfter "5".
                MetadataArg = ((List<MetadataCacheArgs>) argument).Select(a =>
                {
                    var beforeVal = a.MetadataBefore?.Value != null ? a.MetadataBefore.Value.ToString() : string.Empty;
                    var afterVal = a.MetadataAfter?.Value != null ? a.MetadataAfter.Value.ToString() : string.Empty;
                    return new MetadataArgument
                    {
                        VersionId = a.VersionId,
                        MetadataDefinitionId = a.MetadataAfter?.MetadataDefinitionId ?? 0,
                        ValueBefore = beforeVal,
                        ValueAfter = afterVal
                    };
                }).ToList();
                return;
            }

            if (argument is MediaVersionCacheArgs)
            {
                MediaVersionArg = new MediaVersionArgument
                {
                    NewVersionId = ((MediaVersionCacheArgs) argument).NewVersionId,
                    OldVersionId = ((MediaVersionCacheArgs) argument).OldVersionId
                };
            }
        }

        /// <summary>
        /// Returns true when the event concerns media the cache holds, or is a creation or resource
        /// event, and in that case writes the item list back to the cache. An empty or missing
        /// cache yields false before the event type is looked at.
        /// </summary>
        public bool Validate(DataExchangePluginInstance instance)
        {
            var mediaItems = instance.mediaCache.MediaItems;
            if (mediaItems == null || !mediaItems.Any()) return false;

            var mediaItemIds = mediaItems.Select(m => m.Id).ToList();

            var update = false;
            switch (EventType)
            {
                case DataExchangeEventEnum.MediaItemDeleted:
                    // Drops ids the cache does not hold, which changes IntListArg itself. For
                    // example, ids [3, 7] against a cache of [1, 3] leave [3], item 3 is removed
                    // from the cache, and the result is true.
                    IntListArg.RemoveAll(id => !mediaItemIds.Contains(id));
                    if (IntListArg.Count > 0)
                    {
                        update = true;
                        mediaItems.RemoveAll(mediaItem => IntListArg.Contains(mediaItem.Id));
                    }
                    break;
                case DataExchangeEventEnum.MediaItemStored:
                    if (IntArg.HasValue)
                    {
                        if (!mediaItemIds.Contains(IntArg.Value))
                        {
                            // item was created while offline... add if it exists
                            var found = instance.mediaCache.FindMedia(new List<int> { IntArg.Value }, null);
                            if (found.Count > 0)
                            {
                                update = true;
                                // Adds whatever the media service found, so later events see the
                                // item in the cache.
                                mediaItems.AddRange(found);
                            }
                        }
                        else
                        {
                            update = true;
                            // item metadata was updated while offline
                            // do nothing
                        }
                    }
                    break;
                case DataExchangeEventEnum.MediaVersionAltered:
                    // Matches on the cached item's current version, so with OldVersionId 10 and
                    // NewVersionId 11 an item whose current version is 10 ends up with current
                    // version 11.
                    var mediaItem = mediaItems.FirstOrDefault(m => m.CurrentVersionId == MediaVersionArg.OldVersionId);
                    if (mediaItem != null && mediaItemIds.Contains(mediaItem.Id))
                    {
                        update = true;
                        // update version id on the fly
                        mediaItem.CurrentVersionId = MediaVersionArg.NewVersionId;
                    }
                    break;
                case DataExchangeEventEnum.MetadataStored:
                    // Collects the ids of cached items whose VersionId equals any version named in
                    // MetadataArg, with duplicate versions counted once.
                    var mediaItemVersions = MetadataArg.Select(a => a.VersionId).Distinct().SelectMany(v => mediaItems.Where(m => m.VersionId == v).Select(m => m.Id)).ToList();
                    if (mediaItemVersions.All(i => mediaItemIds.Contains(i)))
                    {
                        update = true;
                    }
                    break;
                // no handling since these are update coming from the media items's last - unless the user created it from his client
                case DataExchangeEventEnum.MediaItemCreated: 
                case DataExchangeEventEnum.CreateResource:
                case DataExchangeEventEnum.UpdateResource:
                case DataExchangeEventEnum.DeleteResource:
                    update = true;
                    break;
                default:
                    break;
            }

            if (update)
            {
                // update cache here to check for other events fired for the same mediafile
                instance.mediaCache.MediaItems = mediaItems;
            }
            return update;
        }

        /// <summary>
        /// Builds a log line from the event and each payload slot that is set; MediaItemDeleted
        /// with ids [3, 7] gives "Event: MediaItemDeleted, IntListArg: [ 3 7 ]".
        /// </summary>
        public override string ToString()
        {
            var intArg = "";
            if (IntArg != null)
            {
                intArg = "IntArg: " + IntArg.ToString();
            }
            var intListArg = "";
            if (IntListArg.Count > 0)
            {
                intListArg = string.Format("IntListArg: [ {0}]", string.Concat(IntListArg.Select(i => i + " ")));
            }

            var metadataArg = "";
            if (MetadataArg != null)
            {
                // Lists only the version and definition id of each metadata change; the before and
                // after values are left out.
                var aggErrs = string.Join(", ", MetadataArg.Select(a => string.Format("{{ VersionId: {0}, MetadataDefId: {1} }}", a.VersionId, a.MetadataDefinitionId)));
                metadataArg = "MetadataArg: [ " + aggErrs + " ]";
            }

            var mediaVersionArg = "";
            if (MediaVersionArg != null)
            {
                mediaVersionArg = string.Format("MediaVersionArg: [ VersionId: {0} => {1} ]", MediaVersionArg.OldVersionId, MediaVersionArg.NewVersionId);
            }

            return "Event: " + EventType.ToString() + ", " + intArg + intListArg + metadataArg + mediaVersionArg;
        }

        /// <summary>
        /// Maps the argument to validator input. The event becomes its integer value, which
        /// SpecificMetadataValidator casts back, and the ids pass through unchanged. Json holds
        /// MetadataArg when it is set, otherwise MediaVersionArg, otherwise an empty string.
        /// </summary>
        public ValidationData ToValidationData()
        {
            var json = MetadataArg != null ? JsonConvert.SerializeObject(MetadataArg) :
                MediaVersionArg != null ? JsonConvert.SerializeObject(MediaVersionArg) : "";
            return new ValidationData
            {
                IvEventType = (int)EventType,
                IntArg = IntArg,
                IntListArg = IntListArg,
                Json = json
            };
        }
    }
}
