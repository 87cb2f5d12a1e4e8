namespace QuasaRo.Core.CognitiveService.Azure.Data
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// TranslateResponse
    /// </summary>
    [Serializable]
    public class TranslateResponse : CognitiveServiceErrorResponse
    {
        /// <summary>
        /// This holds the translated texts, one per target language named in To.
        /// </summary>
        [JsonProperty(PropertyName = "translations")]
        public List<Translation> Translations { get; set; }
    }

    /// <summary>
    /// Translation
    /// </summary>
    [Serializable]
    public class Translation {
        /// <summary>
        /// Gets or sets Text
        /// </summary>
        [JsonProperty(PropertyName = "text")]
        public string Text { get; set; }

        /// <summary>
        /// Gets or sets To
        /// </summary>
        [JsonProperty(PropertyName = "to")]
        public string To { get; set; }

        /// <summary>
        /// Gets or sets Score
        /// </summary>
        [JsonProperty(PropertyName = "score")]
        public float? Score { get; set; }
    }
}
