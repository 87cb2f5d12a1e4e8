namespace QuasaRo.Core.CognitiveService.Azure
{
    /// <summary>
    /// CognitiveServicesApiException
    /// </summary>
    public class CognitiveServicesApiException : System.Exception
    {
        /// <summary>
        /// Gets Code
        /// </summary>
        public string Code { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CognitiveServicesApiException"/> class.
        /// </summary>
        /// <param name="code">code</param>
        /// <param name="message">message</param>
        public CognitiveServicesApiException(string code, string message)
            : base(message)
        {
            // Code keeps the service error code apart from the message, so callers can branch on
            // it without parsing text.
            this.Code = code;
        }
    }
}
