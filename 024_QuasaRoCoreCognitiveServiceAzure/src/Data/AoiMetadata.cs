namespace QuasaRo.Core.CognitiveService.Azure.Data
{
    using Newtonsoft.Json;

    /// <summary>
    /// AoiMetadata
    /// </summary>
    public class AoiMetadata
    {
        /// <summary>
        /// Gets or sets Width
        /// </summary>
        [JsonProperty(PropertyName = "width")]
        public int Width { get; set; }

        /// <summary>
        /// Gets or sets Height
        /// </summary>
        [JsonProperty(PropertyName = "height")]
        public int Height { get; set; }

        /// <summary>
        /// Gets or sets Format
        /// </summary>
        [JsonProperty(PropertyName = "format")]
        public string Format { get; set; }
    }
}
