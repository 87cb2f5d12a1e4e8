namespace QuasaRo.Core.CognitiveService.Azure.Data
{
    using QuasaRo.Common.Data;
    using Newtonsoft.Json;
    using System;

    /// <summary>
    /// AreaOfInterestResponse
    /// </summary>
    [Serializable]
    public class AreaOfInterestResponse : CognitiveServiceErrorResponse
    {
        /// <summary>
        /// Gets or sets Region
        /// </summary>
        [JsonProperty(PropertyName = "areaOfInterest")]
        public AoiRegion Region { get; set; }

        /// <summary>
        /// Gets or sets Metadata
        /// </summary>
        [JsonProperty(PropertyName = "metadata")]
        public AoiMetadata Metadata { get; set; }

        /// <summary>
        /// Converts <see cref="AreaOfInterestResponse"/> to <see cref="AreaOfInterest"/>
        /// </summary>
        /// <returns><see cref="AreaOfInterest"/></returns>
        public AreaOfInterest ToAreaOfInterest()
        {
            // This throws NullReferenceException when Region or Metadata is missing, for example
            // in an error response. Callers check Code first.
            return new AreaOfInterest(
                this.Region.X,
                this.Region.Y,
                this.Region.Width,
                this.Region.Height,
                this.Metadata.Width,
                this.Metadata.Height);
        }
    }
}
