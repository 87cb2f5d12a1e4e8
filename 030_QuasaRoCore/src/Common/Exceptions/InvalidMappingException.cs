/*
 * Serializable exception for invalid mappings, carrying no data of its own beyond what
 * QuasaRoCoreException keeps.
 */
using System;
using System.Runtime.Serialization;

namespace QuasaRo.Core.Common.Exceptions
{
    [Serializable]
    public class InvalidMappingException : QuasaRoCoreException
    {
        public InvalidMappingException()
        {
        }

        public InvalidMappingException(string message) : base(message)
        {
        }

        public InvalidMappingException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public InvalidMappingException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// The arguments are formatted into the message first, for example format "Map {0}" with 7
        /// gives "Map 7".
        /// </summary>
        public InvalidMappingException(string format, params object[] args)
            : this(string.Format(format, args))
        {
        }
    }
}
