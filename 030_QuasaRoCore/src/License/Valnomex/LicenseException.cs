/*
 * Base exception for every license failure. SignatureNotValidException and ValidationException
 * derive from it, so callers can catch all license errors with one clause. The format constructor
 * builds its message with string.Format before passing it on.
 */
#region Using directives

using System;
using System.Runtime.Serialization;

#endregion

namespace QuasaRo.Core.License.Valnomex {
    public class LicenseException : ApplicationException {
        public LicenseException() { }

        public LicenseException(string message, Exception innerException)
            : base(message, innerException) { }

        public LicenseException(string message)
            : base(message) { }

        public LicenseException(string format, params object[] args)
            : this(string.Format(format, args)) { }

        public LicenseException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }

        public override void GetObjectData(SerializationInfo info, StreamingContext context) {
            base.GetObjectData(info, context);
        }
    }
}
