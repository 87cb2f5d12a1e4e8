using System;
using System.Runtime.Serialization;

namespace QuasaRo.Common.License
{
    /// <summary>
    /// Thrown when a licence is missing, invalid or does not permit the operation. The one licence
    /// exception of QuasaRo; the licence readers in QuasaRo.Core derive from it.
    /// </summary>
    [Serializable]
    public class LicenseException : ApplicationException
    {
        public LicenseException() { }

        public LicenseException(string message, Exception innerException)
            : base(message, innerException) { }

        public LicenseException(string message)
            : base(message) { }

        public LicenseException(string format, params object[] args)
            : this(string.Format(format, args)) { }

        public LicenseException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
