namespace QuasaRo.Core.CognitiveService.Azure.Data
{
    using Newtonsoft.Json;

    /// <summary>
    /// AoiRegion
    /// </summary>
    public class AoiRegion
    {
        /// <summary>
        /// Gets or sets Height
        /// </summary>
        [JsonProperty(PropertyName = "h")]
        public int Height { get; set; }

        /// <summary>
        /// Gets or sets Width
        /// </summary>
        [JsonProperty(PropertyName = "w")]
        public int Width { get; set; }

        /// <summary>
        /// Gets or sets X
        /// </summary>
        [JsonProperty(PropertyName = "x")]
        public int X { get; set; }

        /// <summary>
        /// Gets or sets Y
        /// </summary>
        [JsonProperty(PropertyName = "y")]
        public int Y { get; set; }
    }
}
