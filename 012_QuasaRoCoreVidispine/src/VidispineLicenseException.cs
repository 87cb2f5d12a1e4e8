/*
 * Defines a VidispineException subtype for license errors, which passes its message and any inner
 * exception on unchanged.
 */
using System;

namespace QuasaRo.Core.Vidispine {

    public class VidispineLicenseException : VidispineException {

        public VidispineLicenseException(string message, Exception baseException)
            : base(message, baseException) {
        }

        public VidispineLicenseException(string message)
            : base(message) {
        }
    }
}
