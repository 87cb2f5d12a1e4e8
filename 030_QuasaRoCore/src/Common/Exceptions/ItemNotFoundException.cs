/*
 * Serializable exception for a missing item; all constructors only pass their message, inner
 * exception or serialized state to QuasaRoCoreException.
 */
using System;
using System.Runtime.Serialization;

namespace QuasaRo.Core.Common.Exceptions
{
    [Serializable]
    public class ItemNotFoundException : QuasaRoCoreException
    {
        public ItemNotFoundException()
        {
        }

        public ItemNotFoundException(string message)
            : base(message)
        {
        }

        public ItemNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public ItemNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        /// <summary>
        /// A mismatch between placeholders and arguments makes string.Format throw FormatException
        /// before this exception exists.
        /// </summary>
        public ItemNotFoundException(string format, params object[] args)
            : this(string.Format(format, args))
        {
        }
    }
}
