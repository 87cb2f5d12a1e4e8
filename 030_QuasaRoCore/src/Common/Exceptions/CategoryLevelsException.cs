/*
 * Serializable QuasaRoCoreException subtype for category level errors, offering the standard
 * constructors, a serialization constructor and a formatting overload.
 */
using System;
using System.Runtime.Serialization;

namespace QuasaRo.Core.Common.Exceptions
{
    [Serializable]
    public class CategoryLevelsException : QuasaRoCoreException
    {
        public CategoryLevelsException()
        {
        }

        public CategoryLevelsException(string message)
            : base(message)
        {
        }

        public CategoryLevelsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public CategoryLevelsException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// The message is built with string.Format before chaining, so a placeholder without a
        /// matching argument throws FormatException instead of this exception.
        /// </summary>
        public CategoryLevelsException(string format, params object[] args)
          : this(string.Format(format, args))
        {
        }
    }
}
