/*
 * Describes one metadata value change on a version: the definition, and the value before and after
 * as strings. ToString joins them for log output.
 */
using System;
using Newtonsoft.Json;

namespace QuasaRo.Core.PlusProcessorPlugin
{   
    public class MetadataArgument
    {
        [JsonProperty(PropertyName = "versionId", Required = Required.AllowNull)]
        public int VersionId { get; set; }
        /// <summary>
        /// The type is nullable, yet Required.Always makes JSON input supply a number here.
        /// Instances built by EventArgument.CastAs leave it null.
        /// </summary>
        [JsonProperty(PropertyName = "mediaItemId", Required = Required.Always)]
        public int? MediaItemId { get; set; }
        [JsonProperty(PropertyName = "metadataDefinitionId", Required = Required.AllowNull)]
        public int MetadataDefinitionId { get; set; }
        [JsonProperty(PropertyName = "valueBefore", Required = Required.AllowNull)]
        public string ValueBefore { get; set; }
        [JsonProperty(PropertyName = "valueAfter", Required = Required.AllowNull)]
        public string ValueAfter { get; set; }

        public override String ToString()
        {
            return String.Format(
                "mediaId: {0}, versionId: {1}, def: {2}, before: '{3}', after: '{4}'",
                MediaItemId, VersionId, MetadataDefinitionId, ValueBefore, ValueAfter);
        }

    }
}
