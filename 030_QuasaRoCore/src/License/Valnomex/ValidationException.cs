/*
 * Thrown by restriction checks when the current environment does not meet a restriction's
 * condition. Restriction.Validate rethrows it without wrapping. LicenseData.Validate then folds it
 * into a LicenseException prefixed with the license name.
 */
using System;
using System.Runtime.Serialization;

using QuasaRo.Common.License;
namespace QuasaRo.Core.License.Valnomex {
    [Serializable]
    public class ValidationException : LicenseException {
        public ValidationException() { }

        public ValidationException(string message)
            : base(message) { }

        public ValidationException(string message, Exception innerException)
            : base(message, innerException) { }

        public ValidationException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }

        public ValidationException(string format, params object[] args)
            : this(string.Format(format, args)) { }

        public override void GetObjectData(SerializationInfo info, StreamingContext context) {
            base.GetObjectData(info, context);
        }
    }
}
