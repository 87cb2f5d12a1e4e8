/*
 * Signals a startup failure. It derives straight from Exception, so handlers that catch
 * QuasaRoCoreException or QuasaRoException don't catch it.
 */
using System;
using System.Runtime.Serialization;

namespace QuasaRo.Core
{
    [Serializable]
    public class QuasaRoInitializationException : Exception
    {
        public QuasaRoInitializationException()
        { }

        public QuasaRoInitializationException(string message) : base (message)
        { }

        public QuasaRoInitializationException(string message, Exception innerException) : base(message, innerException)
        { }

        public QuasaRoInitializationException(SerializationInfo info, StreamingContext context) : base (info, context)
        { }

        /// <summary>
        /// The message is formatted with string.Format first, so mismatched placeholders throw
        /// FormatException before this exception is created.
        /// </summary>
        public QuasaRoInitializationException(string format, params object[] args)
            : this(string.Format(format, args))
        {
        }

        /// <summary>
        /// Adds nothing to the serialized data beyond what the base writes.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }
}
