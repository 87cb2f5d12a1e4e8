/*
 * Holds a media item id together with its old and new version ids. When read from JSON,
 * mediaItemId and oldVersionId must be present and non-null, and newVersionId must be present.
 */
using System;
using Newtonsoft.Json;

namespace QuasaRo.Core.PlusProcessorPlugin
{
    public class MediaVersionArgument
    {
        [JsonProperty(PropertyName = "mediaItemId", Required = Required.Always)]
        public int MediaItemId { get; set; }
        [JsonProperty(PropertyName = "oldVersionId", Required = Required.Always)]
        public int OldVersionId { get; set; }
        [JsonProperty(PropertyName = "newVersionId", Required = Required.AllowNull)]
        public int NewVersionId { get; set; }

        public override String ToString()
        {
            return String.Format(
                "mediaItemId: {0}, oldVersionId: {1}, newVersionId: {2}",
                MediaItemId, OldVersionId, NewVersionId);
        }
    }
}
