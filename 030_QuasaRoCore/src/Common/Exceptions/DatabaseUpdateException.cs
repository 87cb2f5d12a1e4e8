/*
 * Exception type reporting failed database updates; it only forwards its message, inner exception
 * or serialized state to QuasaRoCoreException.
 */
using System;
using System.Runtime.Serialization;

namespace QuasaRo.Core.Common.Exceptions
{
    [Serializable]
    public class DatabaseUpdateException : QuasaRoCoreException
    {
        public DatabaseUpdateException()
        {
        }

        public DatabaseUpdateException(string message) : base(message)
        {
        }

        public DatabaseUpdateException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Called by the runtime serializer to rebuild the exception; no extra fields exist here,
        /// so the base restores everything.
        /// </summary>
        public DatabaseUpdateException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public DatabaseUpdateException(string format, params object[] args)
            :this(string.Format(format, args))
        {
        }
    }
}
