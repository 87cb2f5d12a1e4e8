namespace QuasaRo.Core.CognitiveService.Azure.Data
{
    using Newtonsoft.Json;
    using System;

    /// <summary>
    /// CognitiveServiceErrorResponse
    /// </summary>
    [Serializable]
    public class CognitiveServiceErrorResponse : CognitiveServiceResponse
    {
        /// <summary>
        /// Gets or sets Code
        /// </summary>
        [JsonProperty(PropertyName = "code")]
        public string Code { get; set; }

        /// <summary>
        /// Gets or sets Message
        /// </summary>
        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }
    }
}
