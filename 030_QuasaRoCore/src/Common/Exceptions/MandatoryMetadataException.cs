/*
 * Exception type raised for mandatory metadata problems; it adds no fields and forwards every
 * constructor to QuasaRoCoreException.
 */
using System;
using System.Runtime.Serialization;

namespace QuasaRo.Core.Common.Exceptions
{
    [Serializable]
    public class MandatoryMetadataException : QuasaRoCoreException
    {
        public MandatoryMetadataException()
        {
        }

        public MandatoryMetadataException(string message) : base(message)
        {
        }

        public MandatoryMetadataException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Lets the runtime serializer recreate the exception, with message and inner exception
        /// restored by the base.
        /// </summary>
        public MandatoryMetadataException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public MandatoryMetadataException(string format, params object[] args)
          : this(string.Format(format, args))
        {
        }
    }
}
