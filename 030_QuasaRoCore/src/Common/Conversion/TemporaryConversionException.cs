/*
 * Exception for conversion failures that may succeed later, optionally carrying interim content
 * and a RetryAfter hint that defaults to 5.
 */
using System;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Common.Conversion
{
    [Serializable]
    public class TemporaryConversionException : Exception
    {
        public MediaContent TemporaryContent { get; set; }

        /// <summary>
        /// Subclasses may replace this default; ConversionLimitReachedException sets it to -1.
        /// </summary>
        public int RetryAfter { get; set; } = 5;

        public TemporaryConversionException()
        {
        }

        public TemporaryConversionException(string message) : base(message)
        {
        }

        public TemporaryConversionException(string message, Exception innerException) : base(
            message, innerException)
        {
        }

        /// <summary>
        /// Formats through string.Format only when args are passed; a single string binds to the
        /// message constructor.
        /// </summary>
        public TemporaryConversionException(string format, params object[] args) : this(
            string.Format(format, args))
        {
        }
    }
}
