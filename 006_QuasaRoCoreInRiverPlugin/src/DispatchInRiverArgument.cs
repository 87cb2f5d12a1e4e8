/*
 * Wraps an event type and one payload (a single id, an id list, a list of metadata changes or a
 * media version change) so it can be serialized with Newtonsoft.Json, checked against the shared
 * InRiverCache media list, logged and turned into a ValidationData record. The constructor fills
 * exactly one payload property, chosen by the argument's runtime type. Validate reads
 * InRiverCache.InRiverMediaItems, may modify that list, and assigns it back to the cache only when
 * it reports a change. ToValidationData copies the id payloads and serializes whichever object
 * payload is set into the Json field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.InRiverPlugin.Validation;
using Newtonsoft.Json;
using QuasaRo.InRiverPlugin.Common.Validation;
using InRiverEventEnum = QuasaRo.Core.DataExchangePlugin.DataExchangeEventEnum;

namespace QuasaRo.Core.InRiverPlugin {

    /// <summary>
    /// One metadata change for one media version, as stored in MetadataArg and serialized into the
    /// Json field by ToValidationData.
    /// </summary>
    public class MetadataArgument {
        [JsonProperty(PropertyName = "versionId", Required = Required.Always)]
        public int VersionId { get; set; }

        [JsonProperty(PropertyName = "metadataDefinitionId", Required = Required.Always)]
        public int MetadataDefinitionId { get; set; }

        [JsonProperty(PropertyName = "valueBefore", Required = Required.Always)]
        public string ValueBefore { get; set; }
        [JsonProperty(PropertyName = "valueAfter", Required = Required.Always)]
        public string ValueAfter { get; set; }
    }

    public class MediaVersionArgument {

        [JsonProperty(PropertyName = "oldVersionId", Required = Required.AllowNull)]
        public int OldVersionId { get; set; }
        [JsonProperty(PropertyName = "newVersionId", Required = Required.Always)]
        public int NewVersionId { get; set; }
    }

    /// <summary>This class represents InRiver event arguments that are to be validated in dispatcher
    /// </summary>
    public class DispatchInRiverArgument {

        [JsonProperty(PropertyName = "eventType", Required = Required.Always)]
        public InRiverEventEnum EventType { get; set; }

        [JsonProperty(PropertyName = "intArg", Required = Required.AllowNull)]
        public Int32? IntArg { get; set; }

        [JsonProperty(PropertyName = "intListArg", Required = Required.AllowNull)]
        public List<int> IntListArg { get; set; }

        [JsonProperty(PropertyName = "metadataArg", Required = Required.AllowNull)]
        public List<MetadataArgument> MetadataArg { get; set; }

        [JsonProperty(PropertyName = "mediaVersionArg", Required = Required.AllowNull)]
        public MediaVersionArgument MediaVersionArg { get; set; }

        /// <summary>
        /// IntListArg starts as an empty list so that the MediaItemDeleted branch of Validate and
        /// ToString can read Count without a null check.
        /// </summary>
        public DispatchInRiverArgument() {
            IntListArg = new List<int>();
        }

        /// <summary>
        /// The type checks run in order and the first match fills its property and returns. A boxed
        /// int is tested before IEnumerable&lt;int&gt;. A null or unmatched argument leaves only
        /// EventType set and IntListArg empty.
        /// </summary>
        public DispatchInRiverArgument(InRiverEventEnum eventType, object argument) : this() {
            EventType = eventType;
            if(argument != null) {
                if(argument is Int32) {
                    IntArg = (Int32?) argument;
                    return;
                }
                if(argument is IEnumerable<int>) {
                    IntListArg = ((IEnumerable<int>) argument).ToList();
                    return;
                }
                // Only a List of MetadataCacheArgs is accepted; a single instance is rejected with
                // an ArgumentException.
                if(argument is MetadataCacheArgs) {
                    throw new ArgumentException("Supplying an Argument of type MetadataCacheArgs is no longer supported!");
                }
                if(argument is List<MetadataCacheArgs>) {
                    MetadataArg = ((List<MetadataCacheArgs>) argument).Select(
                        (a) => {
                            // A missing before or after entry, or a null value, becomes an empty
                            // string. The definition id comes from the after entry, falling back
                            // to 0 when that entry is null.
                            var oldValue = a.MetadataBefore?.Value != null ? a.MetadataBefore.Value.ToString() : string.Empty;
                            var newValue = a.MetadataAfter?.Value != null ? a.MetadataAfter.Value.ToString() : string.Empty;
                            return new MetadataArgument() {
                                VersionId = a.VersionId,
                                MetadataDefinitionId = a.MetadataAfter?.MetadataDefinitionId ?? 0,
                                ValueBefore = oldValue,
                                ValueAfter = newValue
                            };
                        }).ToList();
                    return;
                }
                if(argument is MediaVersionCacheArgs) {
                    MediaVersionArg = new MediaVersionArgument() {  OldVersionId = ((MediaVersionCacheArgs)argument).OldVersionId, NewVersionId = ((MediaVersionCacheArgs)argument).NewVersionId };
                    return;
                }
            }
        }

        /// <summary>
        /// Returns true when the event concerns a cached media item, updating the cached list to
        /// match. This also mutates this instance: the delete branch strips IntListArg down to the
        /// ids that are in the cache.
        /// </summary>
        public bool Validate() {
            var inRiverMediaItems = InRiverCache.InRiverMediaItems;
            var mediaItemIds = inRiverMediaItems.Select(m => m.Id).ToList();
            bool hasChanged = false;
            switch(EventType) {
                case InRiverEventEnum.MediaItemDeleted:
                    // For example, with cached ids {1, 2} and IntListArg [2, 5], the list becomes
                    // [2], item 2 is removed from the cache and the method returns true.
                    this.IntListArg.RemoveAll(id => !mediaItemIds.Contains(id));
                    if(this.IntListArg.Count > 0) {
                        hasChanged = true;
                        inRiverMediaItems.RemoveAll(mediaItem => this.IntListArg.Contains(mediaItem.Id));
                    }

                    break;

                // An id that is already cached counts as a change without any reload. An uncached
                // id is fetched through FindMedia and appended, counting as a change only if
                // something was found.
                case InRiverEventEnum.MediaItemStored:
                    if(this.IntArg.HasValue) {
                        if(!mediaItemIds.Contains(this.IntArg.Value)) {
                            var items = InRiverCache.FindMedia(new List<int> { this.IntArg.Value }, null);
                            if(items.Count > 0) {
                                hasChanged = true;
                                inRiverMediaItems.AddRange(items);
                            }
                        }
                        else {
                            hasChanged = true;
                        }
                    }

                    break;

                case InRiverEventEnum.MediaVersionAltered:
                    // MediaVersionArg must be non-null for this event. Only the first item whose
                    // current version equals the old version id is moved to the new version id.
                    var mediaItem = inRiverMediaItems.FirstOrDefault(m => m.CurrentVersionId == this.MediaVersionArg.OldVersionId);
                    if(mediaItem != null && mediaItemIds.Contains(mediaItem.Id)) {
                        hasChanged = true;
                        mediaItem.CurrentVersionId = this.MediaVersionArg.NewVersionId;
                    }
                    break;

                case InRiverEventEnum.MetadataStored:
                    // Counts as changed only when some version id matches a cached item.
                    // MetadataArg must be non-null for this event type.
                    if(this.MetadataArg.Select(a => a.VersionId).Distinct().SelectMany(v => inRiverMediaItems.Where(m => m.VersionId == v).Select(m => m.Id)).Any(i => mediaItemIds.Contains(i))) {
                        hasChanged = true;
                    }

                    break;
            }

            // The cache property is reassigned only when something changed, so an unchanged cache
            // is never written back.
            if(hasChanged) {
                InRiverCache.InRiverMediaItems = inRiverMediaItems;
            }

            return hasChanged;
        }

        /// <summary>
        /// Only the parts that are set are appended, without separators between them. For example,
        /// an IntListArg of [3, 4] renders as "IntListArg: [ 3 4 ]".
        /// </summary>
        public override string ToString() {
            string intArgString = "";
            if(this.IntArg != null) {
                intArgString = "IntArg: " + this.IntArg.ToString();
            }

            string intListArgString = "";
            if(this.IntListArg.Count > 0) {
                intListArgString = string.Format("IntListArg: [ {0}]", string.Concat(this.IntListArg.Select(i => i.ToString() + " ")));
            }

            string metadataString = "";
            if(this.MetadataArg != null) {
                var s = this.MetadataArg.Select(a => string.Format("{{ VersionId: {0}, MetadataDefId: {1} }}", a.VersionId, a.MetadataDefinitionId)).Aggregate((a1, a2) => a1 + ", " + a2);
                metadataString = "MetadataArg: [ " + s + " ]";
            }

            string mediaVersionArgString = "";
            if(this.MediaVersionArg != null) {
                mediaVersionArgString = string.Format("MediaVersionArg: [ VersionId: {0} => {1} ]", this.MediaVersionArg.OldVersionId, this.MediaVersionArg.NewVersionId);
            }

            return "Event: " + this.EventType.ToString() + ", " + intArgString + intListArgString + metadataString + mediaVersionArgString;
        }

        /// <summary>
        /// The Json field holds the serialized MetadataArg when it is present, otherwise
        /// MediaVersionArg, and an empty string when neither is set. EventType is stored as its
        /// integer value.
        /// </summary>
        public ValidationData ToValidationData() {
            string json = "";
            if(this.MetadataArg != null) {
                json = JsonConvert.SerializeObject(this.MetadataArg);
            }
            else if(this.MediaVersionArg != null) {
                json = JsonConvert.SerializeObject(this.MediaVersionArg);
            }

            return new ValidationData() {
                IvEventType = (int) this.EventType,
                IntArg = this.IntArg,
                IntListArg = this.IntListArg,
                Json = json
            };
        }


    }
}
