/*
 * Serializable exception signalling that an item already exists, with constructors for plain,
 * wrapped, serialized and formatted messages.
 */
using System;
using System.Runtime.Serialization;

namespace QuasaRo.Core.Common.Exceptions
{
    [Serializable]
    public class ItemAlreadyCreatedException : QuasaRoCoreException
    {
        public ItemAlreadyCreatedException()
        {
        }

        public ItemAlreadyCreatedException(string message)
            : base(message)
        {
        }

        public ItemAlreadyCreatedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public ItemAlreadyCreatedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        /// <summary>
        /// Formatting happens before chaining to the message constructor, so "Item {0} exists" with
        /// 42 yields "Item 42 exists".
        /// </summary>
        public ItemAlreadyCreatedException(string format, params object[] args)
            : this(string.Format(format, args))
        {
        }
    }
}
