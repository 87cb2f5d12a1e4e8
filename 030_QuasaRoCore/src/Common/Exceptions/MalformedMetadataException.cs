/*
 * Serializable exception for malformed metadata, providing the standard constructors, a
 * serialization constructor and a string.Format overload.
 */
using System;
using System.Runtime.Serialization;

namespace QuasaRo.Core.Common.Exceptions
{
    [Serializable]
    public class MalformedMetadataException : QuasaRoCoreException
    {
        public MalformedMetadataException()
        {
        }

        public MalformedMetadataException(string message) : base(message)
        {
        }

        public MalformedMetadataException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public MalformedMetadataException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Format "Field {0} is malformed" with "Title" produces "Field Title is malformed" as the
        /// message.
        /// </summary>
        public MalformedMetadataException(string format, params object[] args)
          : this(string.Format(format, args))
        {
        }
    }
}
