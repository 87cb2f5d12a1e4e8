/*
 * Serializable exception for metadata that is not multilingual, with plain, wrapped, serialized
 * and formatted-message constructors.
 */
using System;
using System.Runtime.Serialization;

namespace QuasaRo.Core.Common.Exceptions
{
    [Serializable]
    public class NonMultilingualMetadataException : QuasaRoCoreException
    {
        public NonMultilingualMetadataException()
        {
        }

        public NonMultilingualMetadataException(string message) : base(message)
        {
        }

        public NonMultilingualMetadataException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public NonMultilingualMetadataException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Message text is produced by string.Format first, so formatting errors surface as
        /// FormatException rather than as this type.
        /// </summary>
        public NonMultilingualMetadataException(string format, params object[] args)
          : this(string.Format(format, args))
        {
        }
    }
}
