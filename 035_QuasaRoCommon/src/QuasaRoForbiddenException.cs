using System;
using System.Runtime.Serialization;

namespace QuasaRo.Common
{
    /// <summary>
    /// Thrown when the server answers 403 Forbidden.
    /// </summary>
    [Serializable]
    public class QuasaRoForbiddenException : QuasaRoException
    {
        public QuasaRoForbiddenException(string message) : base(message)
        {
        }

        public QuasaRoForbiddenException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected QuasaRoForbiddenException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
