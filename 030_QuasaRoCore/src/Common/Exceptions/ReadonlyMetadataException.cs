/*
 * Exception type for read-only metadata, carrying no state beyond the message and inner exception
 * held by QuasaRoCoreException.
 */
using System;
using System.Runtime.Serialization;

namespace QuasaRo.Core.Common.Exceptions
{
    [Serializable]
    public class ReadonlyMetadataException : QuasaRoCoreException
    {
        public ReadonlyMetadataException()
        {
        }

        public ReadonlyMetadataException(string message) : base(message)
        {
        }

        public ReadonlyMetadataException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public ReadonlyMetadataException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Two or more string arguments land here; the first is the format, the rest fill its
        /// placeholders.
        /// </summary>
        public ReadonlyMetadataException(string format, params object[] args)
          : this(string.Format(format, args))
        {
        }
    }
}
