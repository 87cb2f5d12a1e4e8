/*
 * Exceptions that ApiHelper throws for failed API calls. HTTP 404 responses raise the not-found
 * subclass, so callers can catch that case alone while other failures still arrive as the base
 * type.
 */
using System;
using System.Runtime.Serialization;

namespace QuasaRo.Vidispine.Common
{
    [Serializable]
    public class VidispineApiException : Exception
    {
        public VidispineApiException()
        {
        }

        public VidispineApiException(string message)
            : base(message)
        {
        }

        public VidispineApiException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public VidispineApiException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Formats the message with string.Format. A call with a message and an Exception binds to
        /// the inner-exception constructor instead of this one.
        /// </summary>
        public VidispineApiException(string format, params object[] args)
            : this(string.Format(format, args))
        {
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }

    public class VidispineNotFoundApiException : VidispineApiException
    {
        public VidispineNotFoundApiException(string message)
            : base(message)
        {
        }
    }
}
