/*
 * Marks a failure to find requested content as its own QuasaRoCoreException subtype, so callers
 * can catch it separately; it offers the usual message and inner-exception constructors.
 */
using System;
using System.Runtime.Serialization;

namespace QuasaRo.Core
{
    [Serializable]
    public class QuasaRoCoreContentNotFoundException : QuasaRoCoreException
    {
        public QuasaRoCoreContentNotFoundException(string message) : base(message)
        {
        }

        public QuasaRoCoreContentNotFoundException()
        {
        }

        public QuasaRoCoreContentNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected QuasaRoCoreContentNotFoundException(SerializationInfo serializationInfo, StreamingContext streamingContext)
        {
        }
    }
}
