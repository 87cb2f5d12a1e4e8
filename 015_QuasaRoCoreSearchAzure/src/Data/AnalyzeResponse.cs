using System.Collections.Generic;
using Newtonsoft.Json;

namespace QuasaRo.Core.Search.Azure.Data
{
    /// <summary>
    /// The tokens an analyzer makes of a text.
    /// </summary>
    public class AnalyzeResponse
    {
        [JsonProperty("tokens")]
        public List<AnalyzedToken> Tokens { get; set; }
    }

    public class AnalyzedToken
    {
        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("startOffset")]
        public int StartOffset { get; set; }

        [JsonProperty("endOffset")]
        public int EndOffset { get; set; }

        [JsonProperty("position")]
        public int Position { get; set; }
    }
}
