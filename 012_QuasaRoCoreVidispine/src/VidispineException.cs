using QuasaRo.Core.Common;
using System;


namespace QuasaRo.Core.Vidispine {
    /// <summary>
    /// An exception thrown when a Vidispine error occurs
    /// Corresponds to a 500 http status code and should be handled by someone else then ArgumentException or
    /// ApplicationExecption
    /// </summary>
    public class VidispineException : QuasaRoCoreException {

        /// <summary>
        /// Wraps a lower-level failure so the caller sees a Vidispine error with the cause
        /// attached.
        /// </summary>
        public VidispineException(string message, Exception baseException)
            : base(message, baseException) {

        }

        public VidispineException(string message)
            : base(message) {
        }
    }
}
