using System;
using System.Runtime.Serialization;

namespace QuasaRo.Common
{
    /// <summary>
    /// Base exception of QuasaRo.
    /// </summary>
    [Serializable]
    public class QuasaRoException : ApplicationException
    {
        public QuasaRoException()
        {
        }

        public QuasaRoException(string message) : base(message)
        {
        }

        public QuasaRoException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// The message is built with string.Format from format and args.
        /// </summary>
        public QuasaRoException(string format, params object[] args) : base(string.Format(format, args))
        {
        }

        protected QuasaRoException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
