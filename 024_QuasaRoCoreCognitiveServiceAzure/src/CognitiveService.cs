/*
 * Exposes two static calls that each create a new ComputerVisionApiHelper, send it an image URL
 * and check the parsed reply for an error code. A non-empty code becomes a
 * CognitiveServicesApiException carrying the code and message. Successful area-of-interest replies
 * are converted to AreaOfInterest, while image analysis replies are returned as received.
 */
namespace QuasaRo.Core.CognitiveService.Azure
{
    using QuasaRo.Common.Data;
    using QuasaRo.Core.CognitiveService.Azure.Data;

    /// <summary>
    /// CognitiveService
    /// </summary>
    public class CognitiveService
    {
        /// <summary>
        /// ConnectionStringName
        /// </summary>
        public const string ConnectionStringName = "CognitiveServices";

        /// <summary>
        /// Retrieve: AreaOfInterest
        /// </summary>
        /// <param name="imageUrl">imageUrl</param>
        /// <returns><see cref="AreaOfInterest"/></returns>
        /// <exception cref="CognitiveServicesApiException">CognitiveServicesException</exception>
        public static AreaOfInterest RetrieveAreaOfInterest(string imageUrl)
        {
            var apiHelper = new ComputerVisionApiHelper();
            var response = apiHelper.GetAreaOfInterest(imageUrl);

            // HTTP error bodies are parsed into the same response type as successes, so a filled
            // Code is the only failure sign checked here; a null or empty code counts as success.
            if (!string.IsNullOrEmpty(response.Code))
            {
                throw new CognitiveServicesApiException(response.Code, response.Message);
            }

            return response.ToAreaOfInterest();
        }

        /// <summary>
        /// Analyze image
        /// </summary>
        /// <param name="imageUrl">imageUrl</param>
        /// <returns><see cref="ImageAnalyzerResponse"/></returns>
        /// <exception cref="CognitiveServicesApiException">CognitiveServicesException</exception>
        public static ImageAnalyzerResponse AnalyzeImage(string imageUrl)
        {
            var apiHelper = new ComputerVisionApiHelper();
            var response = apiHelper.AnalyzeImage(imageUrl);

            if (!string.IsNullOrEmpty(response.Code))
            {
                throw new CognitiveServicesApiException(response.Code, response.Message);
            }

            return response;
        }
    }
}
