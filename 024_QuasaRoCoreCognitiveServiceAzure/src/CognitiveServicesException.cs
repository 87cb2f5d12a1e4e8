using System;

namespace QuasaRo.Core.CognitiveService.Azure
{
    /// <summary>
    /// CognitiveServicesException
    /// </summary>
    public class CognitiveServicesException : ApplicationException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CognitiveServicesException"/> class.
        /// </summary>
        /// <param name="message">message</param>
        /// <param name="e">e</param>
        public CognitiveServicesException(string message, Exception e)
            : base(message, e)
        {
        }
    }
}
