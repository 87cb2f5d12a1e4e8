namespace QuasaRo.Core.CognitiveService.Azure
{
    /// <summary>
    /// Api Configuration
    /// </summary>
    public class CognitiveServicesApiConfiguration
    {
        /// <summary>
        /// Gets or sets endpoint
        /// </summary>
        public string Endpoint { get; set; }

        /// <summary>
        /// Gets or sets ApiKey
        /// </summary>
        public string ApiKey { get; set; }
    }
}
