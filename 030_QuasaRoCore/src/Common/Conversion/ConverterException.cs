/*
 * Serializable exception for conversion failures, offering the standard constructors plus a
 * format-string overload.
 */
using System;
using System.Runtime.Serialization;

namespace QuasaRo.Core.Common.Conversion
{
    [Serializable]
    public class ConverterException : Exception
    {
        public ConverterException()
        {
        }

        public ConverterException(string message) : base(message)
        {
        }

        public ConverterException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public ConverterException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// A lone string argument binds to the message constructor, so only calls that pass args go
        /// through string.Format and its brace parsing.
        /// </summary>
        public ConverterException(string format, params object[] args) : this(string.Format(format, args))
        {
        }
    }
}
