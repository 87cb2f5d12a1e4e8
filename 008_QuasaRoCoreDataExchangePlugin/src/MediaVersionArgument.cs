/*
 * Holds the old and new version ids of a media version change, carried as JSON inside
 * DispatchDataExchangeArgument.
 */
using Newtonsoft.Json;

namespace QuasaRo.Core.DataExchangePlugin
{
    public class MediaVersionArgument
    {
        [JsonProperty(PropertyName = "oldVersionId", Required = Required.AllowNull)]
        public int OldVersionId { get; set; }

        [JsonProperty(PropertyName = "newVersionId", Required = Required.Always)]
        public int NewVersionId { get; set; }
    }
}
