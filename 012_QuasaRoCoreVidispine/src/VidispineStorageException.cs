using QuasaRo.Core.Common;
using System;

namespace QuasaRo.Core.Vidispine {
    /// <summary>
    /// Thrown when a storage exception is encountered
    /// </summary>
    public class VidispineStorageException : VidispineException {

        /// <summary>
        /// Keeps the underlying storage failure as the inner exception.
        /// </summary>
        public VidispineStorageException(string message, Exception baseException)
            : base(message, baseException) {

        }

        public VidispineStorageException(string message)
            : base(message) {
        }
    }
}
