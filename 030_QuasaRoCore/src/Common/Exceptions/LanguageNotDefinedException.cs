/*
 * Exception type for a language that is not defined, with the usual constructor set including
 * serialization and formatted messages.
 */
using System;
using System.Runtime.Serialization;

namespace QuasaRo.Core.Common.Exceptions
{
    [Serializable]
    public class LanguageNotDefinedException : QuasaRoCoreException
    {
        public LanguageNotDefinedException()
        {
        }

        public LanguageNotDefinedException(string message) : base(message)
        {
        }

        public LanguageNotDefinedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public LanguageNotDefinedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// An Exception given as the second argument selects the inner-exception constructor rather
        /// than this one, so it is never formatted into the message.
        /// </summary>
        public LanguageNotDefinedException(string format, params object[] args)
          : this(string.Format(format, args))
        {
        }
    }
}
