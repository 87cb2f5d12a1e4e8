/*
 * Exception type for database concurrency conflicts, with the standard constructor set, runtime
 * serialization support and a string.Format overload.
 */
using System;
using System.Runtime.Serialization;

namespace QuasaRo.Core.Common.Exceptions
{
    [Serializable]
    public class DatabaseConcurrencyException : QuasaRoCoreException
    {
        public DatabaseConcurrencyException()
        {
        }

        public DatabaseConcurrencyException(string message) : base(message)
        {
        }

        public DatabaseConcurrencyException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public DatabaseConcurrencyException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// An Exception passed as the second argument selects the inner-exception constructor
        /// instead, so it is never formatted into the text.
        /// </summary>
        public DatabaseConcurrencyException(string format, params object[] args)
            :this(string.Format(format, args))
        {
        }
    }
}
