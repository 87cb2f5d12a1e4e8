/*
 * Holds the metadata definition ids for original width, original height and image type, read from
 * JSON.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace QuasaRo.InRiverPlugin.Common.Models
{
    public class QuasaRoMetadataMappings
    {
        [JsonProperty(PropertyName = "originalWidth")]
        public int OriginalWidth { get; set; }

        [JsonProperty(PropertyName = "originalHeight")]
        public int OriginalHeight { get; set; }

        [JsonProperty(PropertyName = "imageType")]
        public int ImageType { get; set; }

        /// <summary>
        /// Returns the ids in fixed order: width, height, image type. Unset ids appear as 0, and
        /// duplicates are kept.
        /// </summary>
        public IEnumerable<int> GetMappedIds()
        {
            return (new[] { OriginalWidth, OriginalHeight, ImageType }).ToList();
        }
    }
}
