/*
 * Thrown when a license's RSA signature does not match its signed data. LicenseData.Validate
 * rethrows it unchanged, so callers can tell a bad signature apart from other license errors. The
 * format constructor builds its message with String.Format.
 */
#region Using directives

using System;
using System.Runtime.Serialization;

using QuasaRo.Common.License;
#endregion

namespace QuasaRo.Core.License.Valnomex {
    [Serializable]
    public class SignatureNotValidException : LicenseException {
        public SignatureNotValidException() { }

        public SignatureNotValidException(string message)
            : base(message) { }

        public SignatureNotValidException(string message, Exception innerException)
            : base(message, innerException) { }

        public SignatureNotValidException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }

        public SignatureNotValidException(string format, params object[] args)
            : this(String.Format(format, args)) { }

        public override void GetObjectData(SerializationInfo info, StreamingContext context) {
            base.GetObjectData(info, context);
        }
    }
}
