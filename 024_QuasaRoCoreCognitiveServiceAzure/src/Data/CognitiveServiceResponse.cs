namespace QuasaRo.Core.CognitiveService.Azure.Data
{
    using Newtonsoft.Json;
    using System;

    /// <summary>
    /// CognitiveServiceResponse
    /// </summary>
    [Serializable]
    public class CognitiveServiceResponse
    {
        /// <summary>
        /// Gets or sets RequestId
        /// </summary>
        [JsonProperty(PropertyName = "requestId")]
        public string RequestId { get; set; }
    }
}
